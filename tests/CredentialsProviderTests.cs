using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Peldenor.Core.Views.WinForms.Controls;
using Xunit;

namespace CTM.Tests
{
    /// <summary>
    /// The admin prompt of the Manage... item (App.PromptForAdminUser), driven by a timer that
    /// types a name and password into the open dialog and clicks OK. Needs a display (xvfb-run).
    /// </summary>
    public class CredentialsProviderTests
    {
        /// <summary>
        /// Shows the prompt, submitting "admin" / "secret" on each timer tick, and returns the
        /// message shown in the dialog before each try.
        /// </summary>
        private static List<string> Submit(CredentialsProvider provider, ValidateCredentialsCallback validate, out bool result)
        {
            var shown = new List<string>();
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    var form = Application.OpenForms.Cast<Form>().FirstOrDefault();
                    if (form == null)
                    {
                        return;
                    }
                    if (shown.Count == 10)
                    {
                        form.Close(); // The prompt did not end by itself: give up.
                        return;
                    }
                    shown.Add(form.Controls.Find("messageLabel", true)[0].Text);
                    form.Controls.Find("userNameTextBox", true)[0].Text = "admin";
                    form.Controls.Find("passwordTextBox", true)[0].Text = "secret";
                    ((Button)form.Controls.Find("okButton", true)[0]).PerformClick();
                };
                timer.Start();
                result = provider.GetCredentials(null, validate);
            }
            return shown;
        }

        [Fact]
        public void Refused_credentials_end_the_prompt_after_MaxTryCount_tries()
        {
            using (var provider = new CredentialsProvider("CTM", "Caption", "Enter.", null) { MaxTryCount = 4 })
            {
                int calls = 0;
                Submit(provider, (string name, string password, ref string message) => { calls++; return false; }, out bool result);

                Assert.False(result);
                Assert.Equal(4, calls);
            }
        }

        [Fact]
        public void Prompt_shows_the_refusal_message_and_returns_the_name_accepted_on_a_later_try()
        {
            using (var provider = new CredentialsProvider("CTM", "Caption", "Enter.", null) { MaxTryCount = 4 })
            {
                int calls = 0;
                var shown = Submit(provider, (string name, string password, ref string message) =>
                {
                    message = "Not an admin.";
                    return ++calls == 2 && name == "admin" && password == "secret";
                }, out bool result);

                Assert.True(result);
                Assert.Equal("admin", provider.UserName);
                Assert.Equal(new[] { "Enter.", "Not an admin." }, shown);
            }
        }
    }
}
