/*
 * Rates a password by adding points for its length and for each kind of character pattern it
 * contains. The total is then mapped to one of five PasswordStrength bands, and null or empty
 * input gives null instead of a band.
 */
using System.Text.RegularExpressions;

namespace Velvarel.Node.Configuration
{
    public static class PasswordMeter
    {
        /// <summary>
        /// Returns null for null or empty input; otherwise it returns a strength band.
        /// </summary>
        public static PasswordStrength? TestPasswordStrengh(string password)
        {
            if (password == null)
            {
                return null;
            }

            int score = 0;

            string positiveRegExBase = @"[a-z]";
            string positiveRegExCapital =  @"[A-Z]";
            string  positiveRegExNumbers =  @"\d+";
            // Matches when the password holds three or more digits anywhere, which earns points on
            // top of the single-digit check.
            string  positiveRegExSymbols = @"(.*[0-9].*[0-9].*[0-9])";
            string  positiveRegExSpecial = @"([!,@,#,$,%,^,&,*,?,_,~])";
            // Matches when at least two characters from this set appear anywhere in the password.
            string  positiveRegExSymbols2 = @"(.*[!,@,#,$,%,^,&,*,?,_,~].*[!,@,#,$,%,^,&,*,?,_,~])";
            string  positiveRegExCombine1 =  @"([a-z].*[A-Z])|([A-Z].*[a-z])";
            string   positiveRegExCombine2 = @"([A-Za-z].*?\d|\d.*?[A-Za-z])";

            // Sets -1 as a sentinel: an empty string fits no length branch and matches no pattern,
            // so the score stays -1 and maps to null below.
            if (string.IsNullOrEmpty(password) || password.Length == 0) 
            { 
                score = -1; 
            }
            // Length points are 3 for 1–4 characters, 6 for 5–7, 12 for 8–15 and 18 for 16 or
            // more.
            if (password.Length > 0 && password.Length < 5)             
            { 
                score += 3; 
            }
            else if (password.Length > 4 && password.Length < 8) 
            { 
                score += 6; 
            }
            else if (password.Length > 7 && password.Length < 16) 
            { 
                score += 12; 
            }             
            else if (password.Length > 15 ) 
            { 
                score += 18; 
            }

            // Each check adds its points independently, so the highest possible total is
            // 18+1+5+5+5+5+5+2+2 = 48.
            if (Regex.Match(password,positiveRegExBase).Success)
            {
                score++;
            }
            if (Regex.Match(password, positiveRegExCapital).Success)
            {
                score += 5;
            }
            if (Regex.Match(password, positiveRegExNumbers).Success)
            {
                score += 5;
            }
            if (Regex.Match(password, positiveRegExSymbols).Success)
            {
                score += 5;
            }

            if (Regex.Match(password, positiveRegExSpecial).Success)
            {
                score += 5;
            }
            if (Regex.Match(password, positiveRegExSymbols2).Success)
            {
                score += 5;
            }
            // This one requires both cases; the next requires both a letter and a digit.
            if (Regex.Match(password, positiveRegExCombine1).Success)
            {
                score += 2;
            }
            if (Regex.Match(password, positiveRegExCombine2).Success)
            {
                score += 2;
            }

            // Bands are 0–15 Weakest, 16–24 Weak, 25–34 Medium, 35–44 Strong and 45 or more
            // Strongest. For example, "Abcdefg1!" scores 12+1+5+5+5+2+2 = 32, which is Medium.
            if (score == -1)
            {
                return null;
            }
            else if (score > -1 && score < 16)
            {
                return (PasswordStrength.Weakest);
            }
            else if (score > 15 && score < 25)
            {
                return (PasswordStrength.Weak);
            }
            else if (score > 24 && score < 35)
            {
                return (PasswordStrength.Medium);
            }
            else if (score > 34 && score < 45)
            {
                return (PasswordStrength.Strong);
            }
            else
            {
                return (PasswordStrength.Strongest);
            }
        }

    }
}
