// The document/folder picker's client side: the host page opens the dialog (PickerPageBase) for a
// picker's hidden input (PickerBase), and the dialog's doCallBack hands the chosen objects back.

// One chosen object, as SPObject.ToJavaScript writes it.
function DocItem(iconUrl, url, title, value) {
    this.IconUrl = iconUrl;
    this.Url = url;
    this.Title = title;
    this.Value = value;
}

// The picker whose dialog is open.
var pickerBaseInput = null;

// Opens the dialog with the parameters PickerPageBase reads; the objects chosen so far are the
// picker's value.
function pickerBaseBrowse(inputId, dialogUrl, siteId, rootDoc, allowChoose, multiple, filter) {
    pickerBaseInput = document.getElementById(inputId);
    var query = { srvCntrl: pickerBaseInput.name, siteID: siteId, rootDoc: rootDoc, alwChs: allowChoose,
        mltVal: multiple, fltr: filter, chsdDocs: pickerBaseInput.value };
    var url = dialogUrl + (dialogUrl.indexOf("?") < 0 ? "?" : "&");
    for (var name in query)
        url += name + "=" + encodeURIComponent(query[name]) + "&";
    window.open(url, "pickerBaseDialog", "width=450,height=550,resizable=yes,scrollbars=yes");
}

// The dialog's return path (doCallBack): the DocItems go to the window that opened it.
function setModalDialogReturnValue(wnd, returnValue) {
    wnd.returnValue = returnValue;
    if (wnd.opener && wnd.opener.pickerBaseReturn)
        wnd.opener.pickerBaseReturn(returnValue);
}

// Puts the returned DocItems into the picker's value, as SPObjectCollection.Serialize writes it,
// and lists them in the element "<input id>_items".
function pickerBaseReturn(items) {
    var value = "";
    var list = document.getElementById(pickerBaseInput.id + "_items");
    list.innerHTML = "";
    for (var i = 0; i < items.length; i++) {
        value += items[i].Value + "|";
        var link = document.createElement("a");
        link.href = items[i].Url;
        link.appendChild(document.createTextNode(items[i].Title));
        list.appendChild(link);
        list.appendChild(document.createTextNode(" "));
    }
    pickerBaseInput.value = value;
}
