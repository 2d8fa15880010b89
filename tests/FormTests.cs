using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Runs under Xvfb and stubs/realm.sh, which starts the SQL Server stand-in with its logins in
/// the file named by SECURITY_LOGINS.
/// </summary>
public class FormTests
{
	private readonly string logins = Environment.GetEnvironmentVariable("SECURITY_LOGINS");

	private static T Field<T>(object owner, string name)
	{
		return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
	}

	private static string ChangePassword(DatabaseForm form, string password)
	{
		return (string)typeof(DatabaseForm).GetMethod("ChangePassword", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { password });
	}

	[Fact]
	public void FormOpensWithItsControls()
	{
		using (DatabaseForm form = new DatabaseForm())
		{
			form.Show();
			Application.DoEvents();
			Assert.True(form.Visible);
			Assert.Equal(6, form.Controls.Count);
			Assert.True(Field<TextBox>(form, "passwordTextBox").UseSystemPasswordChar);
			Assert.True(Field<TextBox>(form, "confirmTextBox").UseSystemPasswordChar);
		}
	}

	[Fact]
	public void ChangeChecksThePasswordsBeforeTalkingToTheServer()
	{
		File.WriteAllText(logins, "sa=old\n");
		using (DatabaseForm form = new DatabaseForm())
		{
			form.Show();
			Button change = Field<Button>(form, "changeButton");
			change.PerformClick();
			// tooltip_window is a private field of ToolTip holding its popup, whose text and
			// visibility the asserts read.
			Control passwordTip = Field<Control>(Field<ToolTip>(form, "passwordToolTip"), "tooltip_window");
			Assert.True(passwordTip.Visible);
			Assert.Equal("Enter the new password.", passwordTip.Text);
			Field<TextBox>(form, "passwordTextBox").Text = "new";
			Field<TextBox>(form, "confirmTextBox").Text = "other";
			change.PerformClick();
			Control confirmTip = Field<Control>(Field<ToolTip>(form, "confirmToolTip"), "tooltip_window");
			Assert.True(confirmTip.Visible);
			Assert.Equal("The passwords do not match.", confirmTip.Text);
		}
		// Neither click reached the server, so the file is unchanged.
		Assert.Equal("sa=old\n", File.ReadAllText(logins));
	}

	[Fact]
	public void ChangePasswordSetsTheSaPasswordOnTheServer()
	{
		File.WriteAllText(logins, "guest=x\nsa=old\n");
		using (DatabaseForm form = new DatabaseForm())
		{
			// The quote in the new password must reach the server as written.
			Assert.Equal("The sa password was changed.", ChangePassword(form, "N3w'pass"));
		}
		// Only the sa line is rewritten; the guest line and the line order stay.
		Assert.Equal("guest=x\nsa=N3w'pass\n", File.ReadAllText(logins));
	}

	[Fact]
	public void ServerErrorReachesTheUserAsItsMessage()
	{
		File.WriteAllText(logins, "guest=x\n");
		using (DatabaseForm form = new DatabaseForm())
		{
			Assert.StartsWith("Cannot alter the login 'sa', because it does not exist", ChangePassword(form, "new"));
		}
		Assert.Equal("guest=x\n", File.ReadAllText(logins));
	}
}
