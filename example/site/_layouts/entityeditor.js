// The example host's minimal stand-in for SharePoint's entity editor and picker dialog script. The
// editor (span id) holds a text box of names separated by ";" (id_text) and a hidden input of the
// shown names' keys, "key;#name;#key;#name" with ";" doubled inside one (id_data); checking names
// posts the form back, where the server validates them.
function EntityEditorCheckNames(id) {
    document.getElementById(id + "_text").form.submit();
}

function EntityEditorEscape(value) {
    return String(value).replace(/;/g, ";;");
}

// Adds entities ({key, text}) to the editor (in place of its names when it takes one) and checks them.
function EntityEditorAddEntities(id, entities) {
    var text = document.getElementById(id + "_text"), data = document.getElementById(id + "_data");
    var multi = document.getElementById(id).getAttribute("data-multi") === "true";
    var names = multi ? text.value.replace(/[;\s]+$/, "") : "", keys = multi ? data.value : "";
    for (var i = 0; i < entities.length && (multi || i < 1); i++) {
        names += (names ? "; " : "") + entities[i].text;
        keys += (keys ? ";#" : "") + EntityEditorEscape(entities[i].key) + ";#" + EntityEditorEscape(entities[i].text);
    }
    text.value = names;
    data.value = keys;
    EntityEditorCheckNames(id);
}

// Puts a match in place of the unresolved name it was offered for.
function EntityEditorChoose(id, unresolved, key, matchText) {
    var text = document.getElementById(id + "_text");
    var names = text.value.split(";"), kept = [];
    for (var i = 0; i < names.length; i++) {
        var name = names[i].replace(/^\s+|\s+$/g, "");
        if (name && name !== unresolved) kept.push(name);
    }
    text.value = kept.join("; ");
    EntityEditorAddEntities(id, [{ key: key, text: matchText }]);
}

function EntityEditorBrowse(id, url) {
    window.open(url, "PickerDialog", "width=640,height=480,resizable=yes,scrollbars=yes");
}

// In the picker dialog: the chosen rows go to the editor that opened it.
function PickerDialogOk(editorId) {
    var inputs = document.getElementsByName("PickerResult"), entities = [];
    for (var i = 0; i < inputs.length; i++) {
        if (inputs[i].checked) entities.push({ key: inputs[i].getAttribute("data-key"), text: inputs[i].getAttribute("data-text") });
    }
    if (entities.length > 0) window.opener.EntityEditorAddEntities(editorId, entities);
    window.close();
}
