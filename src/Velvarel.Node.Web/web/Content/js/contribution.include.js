// Contribution page: browse the device's directories for the contribution folder.
$(function () {
    $('#browseLocalFolder').click(function () {
        browseDirectories('', selectDirectory);
    });
});

function selectDirectory(path) {
    $('#localFolder').val(path).change();
    $.post('/Configuration/ExcessStorage', { contribPath: path }, function (gb) {
        $('#excessStorage').text(gb);
        $('#ExcessStorageAmount').val(gb);
    }, 'json');
}
