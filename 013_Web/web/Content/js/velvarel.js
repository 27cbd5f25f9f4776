// Helpers every page of the device manager uses: dialogs, redirects, the submit button and unsaved changes.
var isDirty = false;

function ResponseRedirect(url) {
    window.location = url || '/';
}

function ShowErrorDialog(redirect, title, message, okText) {
    $('<div/>').text(message).dialog({
        title: title,
        modal: true,
        buttons: [{ text: okText, click: function () { $(this).dialog('close'); if (redirect) ResponseRedirect(redirect); } }]
    });
}

function ShowResponseDialog(redirect, message, okText, status) {
    ShowErrorDialog(redirect, status && status >= 400 ? uiMessage_ErrorDialogTitle : uiMessage_SuccessDialogTitle, message, okText);
}

function disableButton(id) {
    $(id).prop('disabled', true).addClass('disabled');
}

function enableButton(id) {
    $(id).prop('disabled', false).removeClass('disabled');
}

// Enables the page's submit button once a field changes, and warns before leaving with unsaved changes.
function bindIsDirtyToFormElements() {
    $('form :input').on('change keyup', function () {
        isDirty = true;
        if (typeof submitButtonId !== 'undefined') enableButton(submitButtonId);
    });
    $('form').submit(function () { isDirty = false; });
    $(window).on('beforeunload', function () {
        if (isDirty) return uiMessage_UnsavedChanges;
    });
}
