/*
 * Drives the activation window through a series of refused codes and checks the message that comes
 * back each time. Both settings are emptied first so the first window opens with empty fields.
 * Each time the window appears, the handler types an address and the next code and presses OK. It
 * presses Cancel once the codes run out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Xunit;

namespace goat.Tests
{
    public class LicenseTests : Host
    {
        [Fact]
        public void refusedCodesBringTheWindowBackWithTheirMessage()
        {
            Instances.Settings.SetValue(goat.PARAM_email_SettingsKey, "");
            Instances.Settings.SetValue(goat.PARAM_licenseKey_SettingsKey, "");
            byte[] expired = new byte[20];
            byte[] unverified = Enumerable.Repeat((byte)0x7f, 20).ToArray();
            // codes typed in turn: none, not base64, 10 bytes, valid until 1970, valid until 2038 with a wrong signature
            string[] codes = { "", "#goat#", Convert.ToBase64String(new byte[10]), Convert.ToBase64String(expired), Convert.ToBase64String(unverified) };
            int shown = 0;
            string email = null;
            goat component = (goat)place(Objective.InstanceGuid, X.InstanceGuid);

            // Six showings are expected for five codes. The first showing and the one after the
            // empty code both show the welcome text, then each refused code brings its own
            // message.
            List<string> said = answer(component.processDoubleClick, form =>
            {
                // This is read before typing, so after the last showing it holds the address the
                // window was prefilled with. That shows an earlier OK stored it.
                email = form.Controls.Find("email", false)[0].Text;
                if (shown == codes.Length)
                {
                    click(form, "cancel");
                    return;
                }
                set(form, "email", "jane@example.org");
                set(form, "license", codes[shown++]);
                click(form, "ok");
            });

            Assert.Equal(new[] {
                "goat - Activation: Welcome to goat!",
                "goat - Activation: Welcome to goat!",
                "goat - Activation: The activation code is of invalid format. Please check that you entered the activation code correctly.",
                "goat - Activation: The activation code is of invalid length. Please check that you entered the activation code correctly.",
                "goat - Activation: Your activation code has expired. Renew it today for free!",
                "goat - Activation: Sorry, but we were unable to verify your activation code. Please make sure that you entered the same email address you used when requesting the code and that you did not misspell the activation code." }, said);
            Assert.Equal("jane@example.org", email);
            // Refused codes and the final Cancel must leave the slider at its initial 0, so no
            // optimization ran.
            Assert.Equal(0, X.Slider.Value);
        }
    }
}
