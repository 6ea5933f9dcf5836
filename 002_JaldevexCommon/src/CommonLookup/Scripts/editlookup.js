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
    }
    control.lookupEditUrl = urlEdit;
    if (editMode) Lookup_UpdateEditLink(control);
    else link.style.display = "none";
}

// Points the link at the chosen item's edit form, or hides it when nothing is chosen.
function Lookup_UpdateEditLink(control) {
    var link = control.lookupEditLink;
    if (!link) return;
    var id = control.value;
    if (!id || id == "0") {
        link.removeAttribute("href");
        link.style.display = "none";
        return;
    }
    var url = control.lookupEditUrl;
    link.href = url + (url.indexOf("?") >= 0 ? "&" : "?") + "ID=" + encodeURIComponent(id);
    link.title = control.options && control.selectedIndex >= 0 ? control.options[control.selectedIndex].text : "";
    link.style.display = "";
}

if (typeof (Sys) !== "undefined") { Sys.Application.notifyScriptLoaded(); }
