// Jaldevex.Common.lookupeditor.js: the client part of the lookup entity editor
// (CommonLookupEntityEditor). Enter in a lookup editor's text box checks its names, as the
// check-names button does, instead of submitting the item form.
(function () {
    function onKeyDown(e) {
        var box = e.target;
        if (e.keyCode !== 13 || !box.parentNode || box.parentNode.className !== "ms-entity-editor") return;
        e.preventDefault();
        EntityEditorCheckNames(box.parentNode.id);
    }
    document.addEventListener("keydown", onKeyDown, true);
})();
