// The example host's minimal stand-in for SharePoint 2010's dialog functions (core.js):
// OpenPopUpPageWithTitle shows a page in a frame over the current one, with IsDlg=1 in its address;
// the page closes the dialog through its frame element, commitPopup (OK, result 1) or cancelPopUp
// (Cancel, result 0), and the callback gets the result and the returned value. OpenPopUpPage, which
// the lookup links of a list view call, opens the same dialog; RefreshPage reloads the page.
function OpenPopUpPageWithTitle(url, callback, width, height, title) {
    var overlay = document.createElement("div");
    overlay.className = "ms-dlgOverlay";
    overlay.style.cssText = "position:fixed;left:0;top:0;right:0;bottom:0;background:rgba(0,0,0,0.3);z-index:100";
    var frame = document.createElement("iframe");
    frame.className = "ms-dlgFrame";
    frame.title = title || "";
    frame.style.cssText = "position:absolute;left:10%;top:10%;width:" + (width ? width + "px" : "80%") + ";height:" + (height ? height + "px" : "80%") + ";background:#fff;border:1px solid #666";
    function close(result, value) {
        document.body.removeChild(overlay);
        if (callback) callback(result, value);
    }
    frame.commitPopup = function (value) { close(1, value); };
    frame.cancelPopUp = function () { close(0, null); };
    frame.src = url + (url.indexOf("?") >= 0 ? "&" : "?") + "IsDlg=1";
    overlay.appendChild(frame);
    document.body.appendChild(overlay);
}

function OpenPopUpPage(url, callback, width, height) {
    OpenPopUpPageWithTitle(url, callback, width, height, null);
}

function RefreshPage() {
    window.location.reload();
}
