// Jaldevex.Common.lookupeditor.js: the client part of the lookup editors, which the lookup entity
// editor (CommonLookupEntityEditor) and the column editor (CommonLookupFieldEditor) register. The
// column editor's picker-dialog section calls CrossSiteLookup_Up, CrossSiteLookup_Down and
// CrossSiteLookup_BeforeSelectionChanged; no editor in the project shows that section (the cascaded
// column's editor does not support the picker dialog), so they are not written here.
