/*
 * Runs the login flow against the HR service that TestHost starts, then drives the login and main
 * windows through their private members. The window tests read and set controls by field name with
 * reflection and fire input by calling protected On* handlers, so no real keyboard or mouse is
 * needed. A renamed field or handler fails only when the test runs, not when it compiles.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace RenlaRel.Tests
{
    public class LoginTests
    {
        /// <summary>
        /// Calling TestHost.Init makes its static constructor run once for the whole run, which
        /// starts the shared servers and the working folder.
        /// </summary>
        public LoginTests() { TestHost.Init(); }

        [Fact]
        public async Task Login_loads_the_user_and_company_until_logout()
        {
            // The HR service answers a wrong password with password_incorrect, and that word must
            // lead the message. ThrowsAsync also requires the exact type Exception, not a
            // subclass.
            var wrong = await Assert.ThrowsAsync<Exception>(() => KVCli.Login("demo", "admin", "wrong"));
            Assert.StartsWith("password_incorrect", wrong.Message);

            object session = await KVCli.Login("demo", "admin", "secret");
            Assert.True(await KVCli.SaveSession(session));
            Assert.True(await KVCli.LoadDBConfiguration());
            Assert.Equal("Nguyễn Văn An", KVCli.User.FullName);
            Assert.Equal("Công ty Demo", KVCli.Company.Name);

            // After Logout, LoadDBConfiguration must report false and not reuse the data loaded
            // above; the HR service refuses loaddb.php for a device token it no longer holds.
            await KVCli.Logout();
            Assert.False(await KVCli.LoadDBConfiguration());
        }

        static T Field<T>(LoginForm form, string name)
        {
            // GetField gives null for an unknown name, so a renamed field shows up here as a
            // NullReferenceException.
            return (T)typeof(LoginForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void An_empty_customer_code_keeps_the_form_open_with_its_message_and_posts_nothing()
        {
            using (var form = new LoginForm(null))
            {
                form.Show();
                Field<TextBox>(form, "username_input").Text = "admin";
                Field<TextBox>(form, "password_input").Text = "secret";
                Field<Button>(form, "login_btn").PerformClick();

                Assert.Equal("Vui lòng nhập mã khách hàng", Field<Label>(form, "error_message_lb").Text);
                Assert.Equal(0, Field<int>(form, "loginState")); // LG_STATE_NONE: no login was started
                Assert.True(form.Visible);
            }
        }

        static void Raise(Control control, string onEvent, EventArgs e)
        {
            // The handler is found by the runtime type of e, so a KeyEventArgs finds
            // OnKeyDown(KeyEventArgs); a plain EventArgs would match no handler.
            control.GetType().GetMethod(onEvent, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null).Invoke(control, new object[] { e });
        }

        [Fact]
        public void Enter_while_a_login_runs_starts_no_other()
        {
            using (var form = new LoginForm(null))
            {
                form.Show();
                // An unknown code, so the login that runs on saves no session for the other tests.
                Field<TextBox>(form, "code_input").Text = "nocode";
                Field<TextBox>(form, "username_input").Text = "admin";
                Field<TextBox>(form, "password_input").Text = "secret";
                Raise(Field<TextBox>(form, "password_input"), "OnKeyDown", new KeyEventArgs(Keys.Enter));
                // The second Enter arrives with an empty code. A fresh attempt would show the
                // missing-code message, as the test above shows, so the in-progress text proves
                // that key press started nothing.
                Field<TextBox>(form, "code_input").Text = "";
                Raise(Field<TextBox>(form, "password_input"), "OnKeyDown", new KeyEventArgs(Keys.Enter));
                Assert.Equal("Đang đăng nhập ...", Field<Label>(form, "error_message_lb").Text);
            }
        }

        [Fact]
        public void The_main_window_hides_when_the_user_closes_it_and_closes_for_a_shutdown_before_login()
        {
            var form = new LanroTorTMWConnect();
            try
            {
                var byUser = new FormClosingEventArgs(CloseReason.UserClosing, false);
                Raise(form, "OnFormClosing", byUser);
                Assert.True(byUser.Cancel);
                var shutdown = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
                Raise(form, "OnFormClosing", shutdown);
                Assert.False(shutdown.Cancel);
            }
            finally
            {
                // Both static fields are cleared before Dispose, so later tests reach no disposed
                // window through them.
                LanroTorTMWConnect.instance = null;
                WebConnectorServer.mainForm = null;
                form.Dispose();
            }
        }
    }
}
