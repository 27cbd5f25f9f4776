// Shows how strong the chosen password is in #passwordStrength.
function testPassword(password) {
    var score = 0;
    if (password.length >= 6) score++;
    if (password.length >= 10) score++;
    if (/[a-z]/.test(password) && /[A-Z]/.test(password)) score++;
    if (/\d/.test(password)) score++;
    if (/[^A-Za-z0-9]/.test(password)) score++;

    var levels = ['Weak', 'Weak', 'Fair', 'Good', 'Strong', 'Strong'];
    $('#passwordStrength').text(levels[score]).attr('class', 'minWidth strength' + score);
}
