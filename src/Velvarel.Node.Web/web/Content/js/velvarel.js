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

// A dialog browsing the device's directories from path ('' = the roots): enter a folder, create one in it, or select it.
function browseDirectories(path, select) {
    $.getJSON('/Configuration/Directories', { path: path }, function (directories) {
        var box = $('#directoryBrowser').length ? $('#directoryBrowser') : $('<div id="directoryBrowser"/>').appendTo('body');
        var list = $('<ul class="directoryList"/>');
        if (path) {
            directories.unshift({ title: '..', key: path.replace(/\/[^\/]*$/, '') || (path == '/' ? '' : '/') });
        }
        $.each(directories, function (i, dir) {
            $('<li/>').append($('<a href="#"/>').text(dir.title).click(function () {
                browseDirectories(dir.key, select);
                return false;
            })).appendTo(list);
        });
        box.empty().append($('<p/>').text(path), list).dialog({
            title: uiElement_Browse,
            modal: true,
            width: 500,
            buttons: [
                { text: uiElement_CreateFolder, click: function () {
                    if (!path) { alert(uiMessage_PleaseSelectFolder); return; }
                    var name = prompt(uiMessage_NameOfDirectory);
                    if (name) $.post('/Configuration/CreateDirectory', { directory: path, directory_name: name }, function (result) {
                        if (result.success) browseDirectories(result.path, select); else alert(uiMessage_DirectoryExists);
                    }, 'json');
                } },
                { text: uiElement_Select, click: function () {
                    if (!path) { alert(uiMessage_PleaseSelectFolder); return; }
                    $(this).dialog('close');
                    select(path);
                } },
                { text: uiElement_Cancel, click: function () { $(this).dialog('close'); } }
            ]
        });
    });
}
