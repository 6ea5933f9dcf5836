// The example host's minimal stand-in for SharePoint's grouped item picker script: two lists,
// Add and Remove. The hidden inputs hold tokens joined by "|t" with "|" doubled: the choices
// (id, name, description, group), the initial selection and the current selection (id, name).
function GipSplit(value) {
    var tokens = [];
    if (!value) return tokens;
    var current = "";
    for (var i = 0; i < value.length; i++) {
        var c = value.charAt(i);
        if (c === "|" && value.charAt(i + 1) === "|") { current += "|"; i++; }
        else if (c === "|" && value.charAt(i + 1) === "t") { tokens.push(current); current = ""; i++; }
        else current += c;
    }
    tokens.push(current);
    return tokens;
}

function GipJoin(tokens) {
    var parts = [];
    for (var i = 0; i < tokens.length; i++) parts.push(String(tokens[i]).replace(/\|/g, "||"));
    return parts.join("|t");
}

function GipAddOption(select, id, name) {
    var option = document.createElement("option");
    option.value = id;
    option.text = name;
    select.appendChild(option);
}

function GipInitializeGroup(obj, groupId, candidateId, resultId, descriptionId, addId, removeId, dataId, initialId, currentId, minimumWidth, alwaysAllowRemove, useInitial) {
    obj.candidate = document.getElementById(candidateId);
    obj.result = document.getElementById(resultId);
    obj.current = document.getElementById(currentId);
    var data = GipSplit(document.getElementById(dataId).value);
    var selected = GipSplit(useInitial ? document.getElementById(initialId).value : obj.current.value);
    var chosen = {};
    obj.candidate.options.length = 0;
    obj.result.options.length = 0;
    for (var i = 0; i + 1 < selected.length; i += 2) {
        chosen[selected[i]] = true;
        GipAddOption(obj.result, selected[i], selected[i + 1]);
    }
    for (var j = 0; j + 3 < data.length; j += 4) {
        if (!chosen[data[j]]) GipAddOption(obj.candidate, data[j], data[j + 1]);
    }
    GipUpdateCurrent(obj);
}

function GipUpdateCurrent(obj) {
    var tokens = [];
    for (var i = 0; i < obj.result.options.length; i++) tokens.push(obj.result.options[i].value, obj.result.options[i].text);
    obj.current.value = GipJoin(tokens);
}

function GipMoveSelected(from, to) {
    for (var i = 0; i < from.options.length; ) {
        if (from.options[i].selected) { var option = from.options[i]; option.selected = false; to.appendChild(option); }
        else i++;
    }
}

function GipAddSelectedItems(obj) { GipMoveSelected(obj.candidate, obj.result); GipUpdateCurrent(obj); }
function GipRemoveSelectedItems(obj) { GipMoveSelected(obj.result, obj.candidate); GipUpdateCurrent(obj); }
function GipSelectCandidateItems(obj) { }
function GipSelectResultItems(obj) { }
function GipRefreshGroup(obj) { }
