/*
 * Holds the data types and helpers behind a form that changes a local database server's
 * administrator password, plus a byte-oriented decoder built from a sliding output window,
 * adaptive bit probabilities and literal/match states. LzWindow collects decoded bytes in a
 * circular buffer and writes them to an attached stream in chunks, while BitDecoder consumes input
 * through a RangeDecoder and adjusts its probability after every bit. A caller must Resize the
 * window before Attach, and Detach so the final bytes are flushed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Windows.Forms;

public enum ActivationStatus : int
{
	Ok = 0,
	NoConnection = 1,
	BadReply = 2,
	Banned = 3,
	Corrupted = 4,
	BadCode = 5,
	AlreadyUsed = 6,
	SerialUnknown = 7,
	Expired = 8,
	NotAvailable = 9,
}

public enum Access : uint
{
	Four = 4u,
	Three = 3u,
	Five = 5u,
	Two = 2u,
	Zero = 0u,
	One = 1u,
	Six = 6u,
}

public enum OpenFlags : uint
{
	None = 0u,
	Combined48 = 48u,
	Bit16 = 16u,
	Bit64 = 64u,
	Group48 = 48u,
	Flag64 = 64u,
	Bit128 = 128u,
	Alias16 = 16u,
	Shadow16 = 16u,
	Bit32 = 32u,
}

public class LicenseRecord
{
	public DateTime IssuedOn;

	public byte[] Signature;

	public string LicenseKey;

	public int Seats;

	public DateTime ExpiresOn;

	public string Product;

	public ActivationStatus Status;

}

public class ValueStore
{
	private readonly Dictionary<string, uint> _offsets;

	private PackedKey _buffer;

}

public class Mixer
{
	private uint _state;

	/// <summary>
	/// Returns the input XORed with the current state, then rotates the state left by 7 bits and
	/// folds that output in, so equal inputs give different results on successive calls.
	/// </summary>
	public uint Mix(uint value)
	{
		uint mixed = value ^ _state;
		_state = ((_state << 7 | _state >> 25) ^ mixed);
		return mixed;
	}

	public Mixer()
	{
		_state = 2033080470u;
	}

}

internal abstract class LzmaState
{
	protected LzmaState()
	{
	}

	/// <summary>
	/// Maps a length to a group of 0 to 3, e.g. 2 gives 0, 4 gives 2, and 9 gives 3; since the
	/// subtraction is unsigned, 0 or 1 wraps to a huge value and also gives 3.
	/// </summary>
	public static uint ToStateGroup(uint length)
	{
		length -= 2u;
		if (length < 4u)
		{
			return length;
		}
		return 3u;
	}

	public struct State
	{
		public uint Value;

		/// <summary>
		/// States 0 to 6 count as following a literal; the three SetAfter methods pick a lower
		/// target from those states and a higher one otherwise.
		/// </summary>
		public bool IsLiteral()
		{
			return Value < 7u;
		}

		public void SetAfterLongRep()
		{
			Value = (uint)(Value < 7u ? 8 : 11);
		}

		public void SetAfterShortRep()
		{
			Value = (uint)(Value < 7u ? 9 : 11);
		}

		public void SetAfterMatch()
		{
			Value = (uint)(Value < 7u ? 7 : 10);
		}

		/// <summary>
		/// Steps the state back toward the literal range, e.g. 10 becomes 4, 5 becomes 2, and
		/// anything below 4 becomes 0.
		/// </summary>
		public void UpdateAfterLiteral()
		{
			if (Value < 4u)
			{
				Value = 0u;
				return;
			}
			if (Value < 10u)
			{
				Value -= 3u;
				return;
			}
			Value -= 6u;
		}

		public void Reset()
		{
			Value = 0u;
		}

	}

}

public class LzWindow
{
	private Stream _stream;

	private uint _pos;

	private uint _streamPos;

	private uint _windowSize;

	public uint TotalPos;

	private byte[] _buffer;

	private uint _mode = 1u;

	public LzWindow()
	{
	}

	/// <summary>
	/// Copies byte by byte, so a match longer than its distance repeats recent output, e.g.
	/// distance 0 with length 3 writes the previous byte three times.
	/// </summary>
	public void CopyMatch(uint distance, uint length)
	{
		// An underflow makes pos huge, and adding the window size wraps it, e.g. window 8, _pos 2,
		// distance 4 gives 5.
		uint pos = this._pos - distance - 1u;
		if (pos >= this._windowSize)
		{
			pos += this._windowSize;
		}
		for (; length > 0u; length--)
		{
			if (pos >= this._windowSize)
			{
				pos = 0u;
			}
			this._buffer[this._pos++] = this._buffer[pos++];
			if (this._pos >= this._windowSize)
			{
				this.Flush();
			}
		}
	}

	public void PutByte(byte value)
	{
		this._buffer[this._pos++] = value;
		if (this._pos >= this._windowSize)
		{
			this.Flush();
		}
	}

	/// <summary>
	/// Writes only bytes produced since the last flush, then wraps _pos to 0 once the buffer end is
	/// reached.
	/// </summary>
	public void Flush()
	{
		uint size = this._pos - this._streamPos;
		if (size == 0u)
		{
			return;
		}
		this._stream.Write(this._buffer, (int)this._streamPos, (int)size);
		if (this._pos >= this._windowSize)
		{
			this._pos = 0u;
		}
		this._streamPos = this._pos;
	}

	/// <summary>
	/// Detach flushes bytes still pending for the previous stream; with solid set, the window keeps
	/// its contents so later matches can reach back into earlier output.
	/// </summary>
	public void Attach(Stream stream, bool solid)
	{
		this.Detach();
		this._stream = stream;
		if (!solid)
		{
			this._streamPos = 0u;
			this._pos = 0u;
			this.TotalPos = 0u;
		}
	}

	public void Detach()
	{
		this.Flush();
		this._stream = null;
	}

	public byte GetByteAt(uint distance)
	{
		uint pos = this._pos - distance - 1u;
		if (pos >= this._windowSize)
		{
			pos += this._windowSize;
		}
		return this._buffer[pos];
	}

	/// <summary>
	/// The buffer is reallocated only when the size changes, but the positions are always reset to
	/// the start.
	/// </summary>
	public void Resize(uint windowSize)
	{
		if (this._windowSize != windowSize)
		{
			this._buffer = new byte[windowSize];
		}
		this._windowSize = windowSize;
		this._pos = 0u;
		this._streamPos = 0u;
	}

}

internal struct BitDecoder
{
	private uint _probability;

	public uint DecodeBit(RangeDecoder decoder)
	{
		// The bound splits the decoder's range by this probability; both branches shift in one
		// more input byte once the range drops below 2^24.
		uint bound = (decoder.Range >> 11) * this._probability;
		if (decoder.Code < bound)
		{
			decoder.Range = bound;
			// Moves the probability 1/32 of the way toward 2048 after a zero, or toward 0 after a
			// one.
			this._probability += (2048u - this._probability >> 5);
			if (decoder.Range < 16777216u)
			{
				decoder.Code = (decoder.Code << 8 | (byte)decoder.Stream.ReadByte());
				decoder.Range <<= 8;
			}
			return 0u;
		}
		decoder.Range -= bound;
		decoder.Code -= bound;
		this._probability -= this._probability >> 5;
		if (decoder.Range < 16777216u)
		{
			decoder.Code = (decoder.Code << 8 | (byte)decoder.Stream.ReadByte());
			decoder.Range <<= 8;
		}
		return 1u;
	}

	public void Reset()
	{
		// 1024 is half of 2048, so zero and one start out equally likely.
		this._probability = 1024u;
	}

}

internal class RangeDecoder
{
	public uint Range;

	public uint Code;

	public Stream Stream;

}

[DebuggerNonUserCode]
[global::System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
internal class Strings
{
	private static ResourceManager resourceMan;

	private static CultureInfo resourceCulture;

}

[Serializable]
internal struct PackedKey
{
	private readonly int _length;

	private readonly uint[] _words;

	private static readonly PackedKey _first;

	private static readonly PackedKey _second;

	private static readonly PackedKey _third;

	private static readonly PackedKey _fourth;

}

internal struct RangeCoderState
{
	private int _count;

	private uint _value;

	private uint[] _table;

	private bool _initialized;

}

public class DatabaseForm : Form
{
	private IContainer components;

	private Button changeButton;

	private TextBox passwordTextBox;

	private TextBox confirmTextBox;

	private Label titleLabel;

	private Label passwordLabel;

	private Label confirmLabel;

	private ToolTip passwordToolTip;

	private ToolTip confirmToolTip;

	/// <summary>
	/// Connects to the master database on the local server as the signed-in Windows account, with
	/// no stored user name or password.
	/// </summary>
	private const string ConnectionString = "Data Source=localhost;Initial Catalog=master;Integrated Security=True";

	public DatabaseForm()
	{
		this.InitializeComponent();
	}

	private void changeButton_Click(object sender, EventArgs e)
	{
		if (this.passwordTextBox.Text.Length == 0)
		{
			this.passwordToolTip.Show("Enter the new password.", this.passwordTextBox);
			return;
		}
		if (this.confirmTextBox.Text != this.passwordTextBox.Text)
		{
			this.confirmToolTip.Show("The passwords do not match.", this.confirmTextBox);
			return;
		}
		MessageBox.Show(this, this.ChangePassword(this.passwordTextBox.Text), this.Text);
	}

	/// <summary>
	/// Changes the sa password through sp_password, with the password as a parameter, and returns
	/// the message for the user: success, or the server's error.
	/// </summary>
	private string ChangePassword(string password)
	{
		try
		{
			using (SqlConnection connection = new SqlConnection(ConnectionString))
			using (SqlCommand command = new SqlCommand("sp_password", connection))
			{
				command.CommandType = CommandType.StoredProcedure;
				command.Parameters.AddWithValue("@new", password);
				command.Parameters.AddWithValue("@loginame", "sa");
				connection.Open();
				command.ExecuteNonQuery();
			}
			return "The sa password was changed.";
		}
		catch (SqlException ex)
		{
			return ex.Message;
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && this.components != null)
		{
			this.components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		this.titleLabel = new System.Windows.Forms.Label();
		this.passwordLabel = new System.Windows.Forms.Label();
		this.passwordTextBox = new System.Windows.Forms.TextBox();
		this.confirmLabel = new System.Windows.Forms.Label();
		this.confirmTextBox = new System.Windows.Forms.TextBox();
		this.changeButton = new System.Windows.Forms.Button();
		this.passwordToolTip = new System.Windows.Forms.ToolTip(this.components);
		this.confirmToolTip = new System.Windows.Forms.ToolTip(this.components);
		this.SuspendLayout();
		// 
		// titleLabel
		// 
		this.titleLabel.AutoSize = true;
		this.titleLabel.Location = new System.Drawing.Point(12, 9);
		this.titleLabel.Name = "titleLabel";
		this.titleLabel.Size = new System.Drawing.Size(260, 13);
		this.titleLabel.TabIndex = 0;
		this.titleLabel.Text = "Change the sa password of the local SQL Server";
		// 
		// passwordLabel
		// 
		this.passwordLabel.AutoSize = true;
		this.passwordLabel.Location = new System.Drawing.Point(12, 40);
		this.passwordLabel.Name = "passwordLabel";
		this.passwordLabel.Size = new System.Drawing.Size(78, 13);
		this.passwordLabel.TabIndex = 1;
		this.passwordLabel.Text = "New password:";
		// 
		// passwordTextBox
		// 
		this.passwordTextBox.Location = new System.Drawing.Point(120, 37);
		this.passwordTextBox.Name = "passwordTextBox";
		this.passwordTextBox.Size = new System.Drawing.Size(160, 20);
		this.passwordTextBox.TabIndex = 2;
		this.passwordTextBox.UseSystemPasswordChar = true;
		// 
		// confirmLabel
		// 
		this.confirmLabel.AutoSize = true;
		this.confirmLabel.Location = new System.Drawing.Point(12, 70);
		this.confirmLabel.Name = "confirmLabel";
		this.confirmLabel.Size = new System.Drawing.Size(94, 13);
		this.confirmLabel.TabIndex = 3;
		this.confirmLabel.Text = "Confirm password:";
		// 
		// confirmTextBox
		// 
		this.confirmTextBox.Location = new System.Drawing.Point(120, 67);
		this.confirmTextBox.Name = "confirmTextBox";
		this.confirmTextBox.Size = new System.Drawing.Size(160, 20);
		this.confirmTextBox.TabIndex = 4;
		this.confirmTextBox.UseSystemPasswordChar = true;
		// 
		// changeButton
		// 
		this.changeButton.Location = new System.Drawing.Point(205, 100);
		this.changeButton.Name = "changeButton";
		this.changeButton.Size = new System.Drawing.Size(75, 23);
		this.changeButton.TabIndex = 5;
		this.changeButton.Text = "Change";
		this.changeButton.UseVisualStyleBackColor = true;
		this.changeButton.Click += new System.EventHandler(this.changeButton_Click);
		// 
		// DatabaseForm
		// 
		this.AcceptButton = this.changeButton;
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.ClientSize = new System.Drawing.Size(292, 135);
		this.Controls.Add(this.titleLabel);
		this.Controls.Add(this.passwordLabel);
		this.Controls.Add(this.passwordTextBox);
		this.Controls.Add(this.confirmLabel);
		this.Controls.Add(this.confirmTextBox);
		this.Controls.Add(this.changeButton);
		this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		this.MaximizeBox = false;
		this.Name = "DatabaseForm";
		this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		this.Text = "Security";
		this.ResumeLayout(false);
		this.PerformLayout();
	}

}

internal static class Program
{
	[STAThread]
	private static void Main()
	{
		Application.Run(new DatabaseForm());
	}

}
