// Shows the text of an element's data-tooltip while the pointer is over it.
$(function () {
    var tip = $('<div class="toolTip"/>').hide().appendTo('body');
    $(document).on('mouseenter', '[data-tooltip]', function (e) {
        tip.text($(this).attr('data-tooltip')).css({ left: e.pageX + 12, top: e.pageY + 12 }).show();
    }).on('mouseleave', '[data-tooltip]', function () {
        tip.hide();
    });
});
