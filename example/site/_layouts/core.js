// Stand-in for the host's OpenPopUpPage and RefreshPage (SharePoint's core.js), which the lookup
// links of a list view call: the page opens as a dialog (IsDlg=1) in a window of its own, and the
// callback runs when that window closes.
function OpenPopUpPage(url, callback) {
    var dialog = window.open(url + (url.indexOf('?') < 0 ? '?' : '&') + 'IsDlg=1', '_blank', 'width=640,height=480');
    var timer = setInterval(function () {
        if (dialog.closed) {
            clearInterval(timer);
            if (callback) callback(0);
        }
    }, 500);
}

function RefreshPage() {
    window.location.reload();
}
