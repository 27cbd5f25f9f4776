// Sign-in page: the email first; then the password of an activated account (welcome back)
// or the registration form of one that is not yet activated.
$(function () {
    var form = $('#loginForm');
    var details = $('#loginDetailsForm');
    var mode = $('#AccountActivated').val() === 'True' ? 'signin' : 'email';

    if (mode === 'signin') {
        details.show();
    }

    form.validate({ errorClass: 'error' });

    function showMessage(text) {
        $('#loginMessage').text(text).show();
    }

    function post(url, done) {
        $.blockUI({ message: uiMessage_Processing });
        $.ajax({
            url: url,
            type: 'POST',
            data: form.serialize(),
            dataType: 'json',
            complete: function () { $.unblockUI(); },
            error: function () { showMessage(uiMessage_GeneralError); },
            success: function (response) {
                if (response.redirect) {
                    window.location = response.redirect;
                } else if (response.error) {
                    showMessage(response.error);
                } else {
                    done(response);
                }
            }
        });
    }

    function showDetails(url, nextMode) {
        $.get(url, function (html) {
            details.html(html).show();
            mode = nextMode;
            details.find('input:visible:first').focus();
        });
    }

    form.submit(function (e) {
        e.preventDefault();
        $('#loginMessage').hide();
        if (!form.valid()) {
            return;
        }

        if (mode === 'email') {
            post('/Home/LoginCheck', function (response) {
                if (response.isAccountActivated) {
                    showDetails('/Home/LoginWelcomeBack', 'signin');
                } else {
                    showDetails('/Home/LoginRegistration', 'register');
                }
            });
        } else if (mode === 'signin') {
            post('/Home/LoginPost', function () { showMessage(uiMessage_GeneralError); });
        } else {
            post('/Home/LoginRegister', function () { showMessage(uiMessage_ErrorRegistering); });
        }
    });

    $('#Email').change(function () {
        if (mode !== 'email') {
            mode = 'email';
            details.hide().empty();
        }
    });
});
