// Client part of a cascaded lookup field: when the parent column's control on the form changes,
// posts back to this field's content control, which refreshes the field's choices in place.
Type.registerNamespace("Jaldevex.CascadedLookup");

Jaldevex.CascadedLookup.CascadedLookup = function (element) {
    Jaldevex.CascadedLookup.CascadedLookup.initializeBase(this, [element]);
    this._name = null;
    this._parentColumn = null;
    this._parentElement = null;
    this._parentChangedHandler = null;
};

Jaldevex.CascadedLookup.CascadedLookup.prototype = {
    get_name: function () { return this._name; },
    set_name: function (value) { this._name = value; },
    get_parentColumn: function () { return this._parentColumn; },
    set_parentColumn: function (value) { this._parentColumn = value; },

    initialize: function () {
        Jaldevex.CascadedLookup.CascadedLookup.callBaseMethod(this, "initialize");
        // The parent column's ClientID is only there when its control is on this form.
        this._parentElement = this._parentColumn && this._parentColumn.ClientID ? $get(this._parentColumn.ClientID) : null;
        if (this._parentElement) {
            this._parentChangedHandler = Function.createDelegate(this, this._onParentChanged);
            $addHandler(this._parentElement, "change", this._parentChangedHandler);
        }
    },

    dispose: function () {
        if (this._parentElement && this._parentChangedHandler) {
            $removeHandler(this._parentElement, "change", this._parentChangedHandler);
        }
        this._parentElement = null;
        Jaldevex.CascadedLookup.CascadedLookup.callBaseMethod(this, "dispose");
    },

    _onParentChanged: function () {
        var name = this._name;
        // Queued after the parent's own postback, so this one is the request that completes.
        window.setTimeout(function () { __doPostBack(name, ""); }, 0);
    }
};

Jaldevex.CascadedLookup.CascadedLookup.registerClass("Jaldevex.CascadedLookup.CascadedLookup", Sys.UI.Control);

if (typeof (Sys) !== "undefined") { Sys.Application.notifyScriptLoaded(); }
