using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RenlaRel.Tests
{
    public class LoginTests
    {
        public LoginTests() { TestHost.Init(); }

        [Fact]
        public void Login_loads_the_user_and_company_until_logout()
        {
            var wrong = Assert.Throws<AggregateException>(() => KVCli.Login("demo", "admin", "wrong").Wait());
            Assert.StartsWith("password_incorrect", wrong.InnerException.Message);

            object session = KVCli.Login("demo", "admin", "secret").Result;
            Assert.True(KVCli.SaveSession(session).Result);
            Assert.True(KVCli.LoadDBConfiguation().Result);
            Assert.Equal("Nguyễn Văn An", KVCli.User.FullName);
            Assert.Equal("Công ty Demo", KVCli.Company.Name);

            KVCli.Logout().Wait();
            Assert.False(KVCli.LoadDBConfiguation().Result);
        }

        static T Field<T>(LoginForm form, string name)
        {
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
    }
}
