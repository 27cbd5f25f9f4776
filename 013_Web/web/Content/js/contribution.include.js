// Contribution page: browse the device's directories for the contribution folder.
$(function () {
    $('#browseLocalFolder').click(function () {
        showDirectories('');
    });
});

function showDirectories(path) {
    $.getJSON('/Configuration/Directories', { path: path }, function (directories) {
        var list = $('<ul class="directoryList"/>');
        $.each(directories, function (i, dir) {
            $('<li/>').append($('<a href="#"/>').text(dir.title).click(function () {
                if (dir.folder) { showDirectories(dir.key); } else { selectDirectory(dir.key); }
                return false;
            })).appendTo(list);
        });
        $('#fileExplorer').empty().append($('<p/>').text(path)).append(list).dialog({
            title: uiElement_Browse,
            modal: true,
            width: 500,
            buttons: [
                { text: uiElement_Select, click: function () { if (path) selectDirectory(path); else alert(uiMessage_PleaseSelectFolder); } },
                { text: uiElement_Cancel, click: function () { $(this).dialog('close'); } }
            ]
        });
    });
}

function selectDirectory(path) {
    $('#localFolder').val(path).change();
    $('#fileExplorer').dialog('close');
    $.post('/Configuration/ExcessStorage', { contribPath: path }, function (gb) {
        $('#excessStorage').text(gb);
        $('#ExcessStorageAmount').val(gb);
    }, 'json');
}
