// Client part of a lookup column's edit link (EditLinkImpl): a link beside the lookup's input that
// opens the chosen lookup item's edit form, in a dialog when window.Lookup_OpenInDialog is set, and
// follows the choice as it changes. With no item chosen ("(None)") the link is hidden.

// Adds the link after the control; editMode false (a failed post-back) keeps it hidden until the
// choice changes.
function Lookup_RegisterItemEditMode(controlId, urlEdit, editMode) {
    var control = document.getElementById(controlId);
    if (!control) return;
    var link = control.lookupEditLink;
    if (!link) {
        link = document.createElement("a");
        link.className = "ms-addnew";
        link.style.marginLeft = "4px";
        link.appendChild(document.createTextNode("Edit item"));
        link.onclick = function () {
            if (!window.Lookup_OpenInDialog) return true;
            // After a save in the dialog the control posts back, so its choices show the edited item.
            OpenPopUpPageWithTitle(link.href, function (result) { if (result == 1) __doPostBack(control.name, ""); }, null, null, link.title);
            return false;
        };
        control.parentNode.insertBefore(link, control.nextSibling);
        control.lookupEditLink = link;
        // A drop-down calls Lookup_UpdateEditLink from its onchange; a text box is followed here.
        if (control.tagName != "SELECT" && control.addEventListener) {
            control.addEventListener("change", function () { Lookup_UpdateEditLink(control); }, false);
        }
    }
    control.lookupEditUrl = urlEdit;
    if (editMode) Lookup_UpdateEditLink(control);
    else link.style.display = "none";
}

// Points the link at the chosen item's edit form, or hides it when nothing is chosen.
function Lookup_UpdateEditLink(control) {
    var link = control.lookupEditLink;
    if (!link) return;
    var id = control.tagName == "SELECT" ? control.value : Lookup_ChoiceId(control);
    if (!id || id == "0") {
        link.removeAttribute("href");
        link.style.display = "none";
        return;
    }
    var url = control.lookupEditUrl;
    link.href = url + (url.indexOf("?") >= 0 ? "&" : "?") + "ID=" + encodeURIComponent(id);
    link.title = control.tagName == "SELECT" ? control.options[control.selectedIndex].text : control.value;
    link.style.display = "";
}

// The id of a text box's text in its "choices" attribute ("text|id|text|id", "|" in a text doubled).
function Lookup_ChoiceId(control) {
    var parts = (control.getAttribute("choices") || "").replace(/\|\|/g, "\u0000").split("|");
    for (var i = 0; i + 1 < parts.length; i += 2) {
        if (parts[i].replace(/\u0000/g, "|") == control.value) return parts[i + 1];
    }
    return null;
}

if (typeof (Sys) !== "undefined") { Sys.Application.notifyScriptLoaded(); }
