using System;
using System.Drawing;
using System.Windows.Forms;

namespace Peldenor.Core.Views.WinForms.Controls
{
    /// <summary>
    /// Checks a user name and password entered in the credentials prompt.
    /// </summary>
    /// <param name="name">Entered user name.</param>
    /// <param name="password">Entered password.</param>
    /// <param name="message">Text shown to the user after a refusal; holds a default text on
    /// entry.</param>
    /// <returns><c>true</c> when the credentials are accepted; otherwise, <c>false</c>.</returns>
    public delegate bool ValidateCredentialsCallback(string name, string password, ref string message);

    /// <summary>
    /// Prompts for a user name and password in a small dialog and hands them to a validator,
    /// allowing up to <see cref="MaxTryCount"/> tries.
    /// </summary>
    public class CredentialsProvider : IDisposable
    {
        #region Fields

        private const string DefaultRefusalMessage = "The user name or password is incorrect.";

        private readonly Form _form;
        private readonly Label _messageLabel;
        private readonly TextBox _userNameTextBox;
        private readonly TextBox _passwordTextBox;
        private readonly string _message;

        /// <summary>
        /// Validator of the prompt currently shown by <see cref="GetCredentials"/>.
        /// </summary>
        private ValidateCredentialsCallback _validate;

        /// <summary>
        /// Tries made in the prompt currently shown.
        /// </summary>
        private int _tryCount;

        #endregion // Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CredentialsProvider"/> class.
        /// </summary>
        /// <param name="target">Name saved credentials would be kept under; this prompt saves
        /// none.</param>
        /// <param name="caption">Title of the dialog.</param>
        /// <param name="message">Text shown above the fields.</param>
        /// <param name="banner">Image shown at the top of the dialog, or <c>null</c>.</param>
        public CredentialsProvider(string target, string caption, string message, Image banner)
        {
            _message = message;
            MaxTryCount = 3;

            int top = 12;
            _form = new Form
            {
                Text = caption,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Size(320, 0),
            };
            if (banner != null)
            {
                _form.Controls.Add(new PictureBox { Image = banner, Location = new Point(0, 0), Size = new Size(320, banner.Height), SizeMode = PictureBoxSizeMode.CenterImage });
                top += banner.Height;
            }
            _messageLabel = new Label { Name = "messageLabel", Location = new Point(12, top), Size = new Size(296, 40) };
            _form.Controls.Add(_messageLabel);
            top += 48;
            _form.Controls.Add(new Label { Text = "User name:", Location = new Point(12, top + 3), AutoSize = true });
            _userNameTextBox = new TextBox { Name = "userNameTextBox", Location = new Point(100, top), Width = 208 };
            _form.Controls.Add(_userNameTextBox);
            top += 30;
            _form.Controls.Add(new Label { Text = "Password:", Location = new Point(12, top + 3), AutoSize = true });
            _passwordTextBox = new TextBox { Name = "passwordTextBox", Location = new Point(100, top), Width = 208, UseSystemPasswordChar = true };
            _form.Controls.Add(_passwordTextBox);
            top += 40;
            var okButton = new Button { Name = "okButton", Text = "OK", Location = new Point(152, top), Width = 75 };
            var cancelButton = new Button { Name = "cancelButton", Text = "Cancel", Location = new Point(233, top), Width = 75, DialogResult = DialogResult.Cancel };
            _form.Controls.Add(okButton);
            _form.Controls.Add(cancelButton);
            _form.AcceptButton = okButton;
            _form.CancelButton = cancelButton;
            _form.ClientSize = new Size(320, top + 35);
            okButton.Click += OkButton_Click;
        }

        #endregion // Constructors

        #region Properties

        /// <summary>
        /// Gets or sets whether accepted credentials are saved; this prompt saves none.
        /// </summary>
        public bool Persist { get; set; }

        /// <summary>
        /// Gets or sets the state of a save option; this prompt shows none.
        /// </summary>
        public bool IsSaveChecked { get; set; }

        /// <summary>
        /// Gets or sets whether a save option is shown; this prompt shows none.
        /// </summary>
        public bool IsSaveDisplayed { get; set; }

        /// <summary>
        /// Gets or sets how many times the credentials may be entered before the prompt gives up.
        /// </summary>
        /// <remarks>
        /// The default value is 3.
        /// </remarks>
        public int MaxTryCount { get; set; }

        /// <summary>
        /// Gets the user name of the accepted credentials.
        /// </summary>
        public string UserName { get; private set; }

        #endregion // Properties

        #region Methods

        /// <summary>
        /// Shows the prompt until <paramref name="validate"/> accepts the credentials, the user
        /// cancels, or <see cref="MaxTryCount"/> tries have been refused.
        /// </summary>
        /// <param name="owner">Owner of the dialog, or <c>null</c>.</param>
        /// <param name="validate">Checks the entered credentials.</param>
        /// <returns><c>true</c> when credentials were accepted, and <see cref="UserName"/> is set;
        /// otherwise, <c>false</c>.</returns>
        public bool GetCredentials(IWin32Window owner, ValidateCredentialsCallback validate)
        {
            _validate = validate;
            _tryCount = 0;
            _messageLabel.Text = _message;
            _passwordTextBox.Text = string.Empty;
            return _form.ShowDialog(owner) == DialogResult.OK;
        }

        /// <summary>
        /// Validates one try; closes the dialog on acceptance or after the last try, and shows the
        /// validator's message otherwise.
        /// </summary>
        private void OkButton_Click(object sender, EventArgs e)
        {
            _tryCount++;
            string message = DefaultRefusalMessage;
            if (_validate(_userNameTextBox.Text, _passwordTextBox.Text, ref message))
            {
                UserName = _userNameTextBox.Text;
                _form.DialogResult = DialogResult.OK;
            }
            else if (_tryCount >= MaxTryCount)
            {
                _form.DialogResult = DialogResult.Abort;
            }
            else
            {
                _messageLabel.Text = message;
                _passwordTextBox.Text = string.Empty;
                _passwordTextBox.Focus();
            }
        }

        /// <summary>
        /// Releases the dialog.
        /// </summary>
        public void Dispose()
        {
            _form.Dispose();
        }

        #endregion // Methods
    }
}
