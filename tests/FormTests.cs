using System.Reflection;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Runs under Xvfb.
/// </summary>
public class FormTests
{
	private static T Field<T>(object owner, string name)
	{
		return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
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
}
