// Folders page: the sync folder mappings, shown in #folderList and posted as Folders[i].*, with their add/edit dialogs.
var syncFolders = [];
var otherNodes = [];

function createEmptyFolderObject() {
    return { Id: '0', LocalFolder: '', CloudFolder: '', CloudFolderId: '0', IsDownload: false, ReadOnly: false, VolumeSnapshots: false };
}

function addSyncFolder(folder) {
    syncFolders.push(folder);
    showFolders();
}

// Another device of the account and its cloud folders, which this one may download.
function addOtherNode(id, name, customerName, folders) {
    otherNodes.push({ Id: id, Name: name, CustomerName: customerName, Folders: folders });
}

function OpenModalDialog(content, width) {
    return $('<div/>').append($('<p/>').text(content), $('<button id="okButton" class="button"/>'))
        .dialog({ title: uiMessage_ErrorDialogTitle, modal: true, width: width });
}

function wireVelvarelButton(id, text, status) {
    $('#' + id).text(text).click(function () {
        $(this).closest('.ui-dialog-content').dialog('close').remove();
        return false;
    });
}

function showFolders() {
    var body = $('#folderList tbody').empty();
    $.each(syncFolders, function (i, folder) {
        var downloadOnly = folder.IsDownload && folder.ReadOnly;
        var row = $('<tr/>').append(
            $('<td class="localFolder"/>').text(folder.LocalFolder),
            $('<td class="folderType"/>').append($('<img/>').attr({
                src: downloadOnly ? syncDirectionImage_Download : syncDirectionImage_DownloadAndUpload,
                title: downloadOnly ? syncDirectionTitle_Download : syncDirectionTitle_DownloadAndUpload
            })),
            $('<td class="cloudFolder"/>').text(folder.CloudFolder),
            $('<td class="controls"/>').append(
                $('<a href="#"/>').text(uiElement_Edit).click(function () { openFolderDialog($.extend({}, folder), i); return false; }), ' ',
                $('<a href="#"/>').text(uiElement_Delete).click(function () { removeFolder(i); return false; }))
        ).appendTo(body);
        $.each({ FolderId: folder.Id, CloudFolderId: folder.CloudFolderId, LocalFolder: folder.LocalFolder, CloudFolder: folder.CloudFolder,
                 IsDownload: folder.IsDownload, ReadOnly: folder.ReadOnly, VolumeSnapshots: folder.VolumeSnapshots }, function (field, value) {
            $('<input type="hidden"/>').attr('name', 'Folders[' + i + '].' + field).val(String(value)).appendTo(row);
        });
    });
}

function foldersChanged() {
    isDirty = true;
    enableButton(submitButtonId);
    showFolders();
}

function removeFolder(index) {
    if (confirm(uiMessage_ConfirmRemoveFolder)) {
        syncFolders.splice(index, 1);
        foldersChanged();
    }
}

// index -1 adds the folder, else it replaces syncFolders[index].
function openFolderDialog(folder, index) {
    var box = $(folder.IsDownload ? '#addCloudFolder' : '#addLocalFolder');
    box.find('.localFolder').val(folder.LocalFolder);
    box.find('.cloudFolder').val(folder.CloudFolder);
    box.find('.cloudFolderId').val(folder.CloudFolderId);
    box.find('.readOnly').prop('checked', folder.ReadOnly);
    box.dialog({
        title: folder.IsDownload ? (index < 0 ? addCloudFolder : editCloudFolder) : (index < 0 ? addLocalFolder : editLocalFolder),
        modal: true,
        width: 500,
        buttons: [
            { text: uiElement_Ok, click: function () {
                folder.LocalFolder = box.find('.localFolder').val();
                folder.CloudFolder = $.trim(box.find('.cloudFolder').val());
                folder.CloudFolderId = box.find('.cloudFolderId').val() || folder.CloudFolderId;
                folder.ReadOnly = box.find('.readOnly').is(':checked');
                var error = checkFolder(folder, index);
                if (error) { alert(error); return; }
                if (index < 0) syncFolders.push(folder); else syncFolders[index] = folder;
                $(this).dialog('close');
                foldersChanged();
            } },
            { text: uiElement_Cancel, click: function () { $(this).dialog('close'); } }
        ]
    });
}

function checkFolder(folder, index) {
    if (folder.IsDownload && !folder.CloudFolder) return uiMessage_SelectCloudFolder;
    if (!folder.LocalFolder || !folder.CloudFolder) return uiMessage_SetBothLocalAndCloudFolder;
    for (var i = 0; i < syncFolders.length; i++) {
        if (i == index) continue;
        if (folder.IsDownload && syncFolders[i].CloudFolderId == folder.CloudFolderId) return uiMessage_FolderAlreadyDownloading;
        if (!folder.IsDownload && syncFolders[i].CloudFolder == folder.CloudFolder) return uiMessage_DuplcateCloudName;
    }
}

// The other devices' cloud folders in a dialog: choosing one fills the download dialog.
function browseCloudFolders() {
    var list = $('<ul class="directoryList"/>');
    $.each(otherNodes, function (i, node) {
        if (node.Id == thisNodeId) return;
        $.each(node.Folders, function (j, cloudFolder) {
            $('<li/>').append($('<a href="#"/>').text(node.Name + ' (' + node.CustomerName + '): ' + cloudFolder.Name).click(function () {
                $('#addCloudFolder .cloudFolder').val(cloudFolder.Name);
                $('#addCloudFolder .cloudFolderId').val(cloudFolder.Id);
                list.dialog('close').remove();
                return false;
            })).appendTo(list);
        });
    });
    if (!list.children().length) { alert(uiMessage_NoCloudFolders); return; }
    list.dialog({ title: uiElement_Folder, modal: true, width: 500 });
}

$(function () {
    $('#addLocalFolderButton').click(function () { openFolderDialog(createEmptyFolderObject(), -1); return false; });
    $('#addCloudFolderButton').click(function () {
        var folder = createEmptyFolderObject();
        folder.IsDownload = true;
        openFolderDialog(folder, -1);
        return false;
    });
    $('#browseForLocalFolder').click(function () {
        browseDirectories('', function (path) { $('#addLocalFolder .localFolder').val(path); });
        return false;
    });
    $('#browseForCloudLocalFolder').click(function () {
        browseDirectories('', function (path) { $('#addCloudFolder .localFolder').val(path); });
        return false;
    });
    $('#browseForCloudFolder').click(function () { browseCloudFolders(); return false; });
});
