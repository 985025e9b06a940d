/*
 * Builds a fixed-size sign-in dialog. It collects an identity and a password, passes them to the
 * session's login call, and reports progress and errors in a status label. The constructor lays
 * out the controls, fills in the identity from a remembered session when one loads, and connects
 * the submit button to SubmitAsync. SubmitAsync checks input lengths and disables both buttons
 * while the login is awaited. It enables them again in its finally block whatever the outcome. A
 * close started by the user only hides the form and clears the password, so the same instance can
 * be shown again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Sellalix.Lease;

namespace Sellalix.Companion
{
    internal sealed class LoginForm : Form
    {
        /// <summary>
        /// Login target; stored without a null check, so a null session only fails when SubmitAsync
        /// calls it.
        /// </summary>
        private readonly CompanionSession _session;
        private readonly TextBox _identity = new();
        private readonly TextBox _password = new();
        private readonly CheckBox _remember = new();
        private readonly Button _submit;
        private readonly Button _cancel;
        private readonly Label _status = new();

        /// <summary>
        /// The trust configuration is used only to display ApiOrigin in the footer label and its
        /// tooltip.
        /// </summary>
        public LoginForm(CompanionSession session, TrustConfig trust)
        {
            _session = session;
            Text = "ELRETRA 로그인";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(516, 592);
            ElretraTheme.StyleForm(this);

            var shell = new ElretraShell();
            Controls.Add(shell);
            ElretraTheme.AddBrand(shell, 25, 8, 280, 102);
            shell.Controls.Add(ElretraTheme.Label("SECURE SIGN-IN", 317, 42, 173, 27,
                10, true, ElretraTheme.Accent));
            shell.Controls.Add(new Panel { Location = new Point(28, 118), Size = new Size(460, 1), BackColor = ElretraTheme.Border });

            var card = new ElretraCard { Location = new Point(28, 134), Size = new Size(460, 330) };
            shell.Controls.Add(card);
            card.Controls.Add(ElretraTheme.Label("계정 및 기기 인증", 20, 15, 411, 30, 14, true));
            card.Controls.Add(ElretraTheme.Label("ELRETRA 계정으로 라이선스를 활성화하세요.", 20, 47, 416, 22,
                9, false, ElretraTheme.Muted));
            card.Controls.Add(ElretraTheme.Label("이메일 또는 사용자명", 20, 81, 418, 21));
            var identityFrame = new ElretraInputFrame(_identity) { Location = new Point(20, 104), Size = new Size(420, 45) };
            card.Controls.Add(identityFrame);
            card.Controls.Add(ElretraTheme.Label("비밀번호", 20, 157, 418, 21));
            var passwordFrame = new ElretraInputFrame(_password) { Location = new Point(20, 181), Size = new Size(420, 45) };
            card.Controls.Add(passwordFrame);
            _password.UseSystemPasswordChar = true;
            _remember.Text = "이 PC에서 로그인 유지 (30일, 비밀번호는 저장하지 않음)";
            _remember.Location = new Point(20, 232);
            _remember.Size = new Size(420, 24);
            _remember.ForeColor = ElretraTheme.Muted;
            _remember.BackColor = ElretraTheme.Surface;
            _remember.FlatStyle = FlatStyle.Flat;
            _remember.Font = new("Segoe UI", 8.8f);
            card.Controls.Add(_remember);
            // Only the identity and the checkbox state are restored; the password box stays empty,
            // so the user must always type the password again.
            var saved = RememberedSession.Load();
            if (saved != null) { _identity.Text = saved.Identity; _remember.Checked = true; }

            _submit = new ElretraButton { Text = "계정 로그인 →", Kind = ElretraButtonKind.Primary,
                Location = new Point(20, 264), Size = new Size(274, 43) };
            _cancel = new ElretraButton { Text = "닫기", Location = new Point(302, 264), Size = new Size(138, 43) };
            // The async lambda gives no caller to receive errors; SubmitAsync catches every
            // exception from the login call, so none escape to the UI thread.
            _submit.Click += async (_, _) => await SubmitAsync();
            // Setting DialogResult ends a modal session, and the Click handler hides the form,
            // which also covers the form being shown modelessly.
            _cancel.DialogResult = DialogResult.Cancel;
            _cancel.Click += (_, _) => Hide();
            _status.BackColor = ElretraTheme.Surface;
            _status.Font = new("Segoe UI", 9.1f);
            _status.ForeColor = ElretraTheme.Muted;
            _status.Text = "비밀번호는 저장하지 않습니다.";
            _status.AutoEllipsis = true;
            card.Controls.AddRange(new Control[] { _submit, _cancel });

            var statusCard = new ElretraCard { Location = new Point(28, 480), Size = new Size(460, 73) };
            shell.Controls.Add(statusCard);
            _status.Location = new Point(20, 13);
            _status.Size = new Size(419, 48);
            statusCard.Controls.Add(_status);
            var loginTip = new ToolTip();
            // AutoEllipsis can cut long failure messages, so the tooltip carries the full status
            // text, and TextChanged keeps it current.
            loginTip.SetToolTip(_status, _status.Text);
            _status.TextChanged += (_, _) => loginTip.SetToolTip(_status, _status.Text);
            // The ToolTip is not in the Controls tree, so it is disposed explicitly together with
            // the form.
            Disposed += (_, _) => loginTip.Dispose();
            var server = ElretraTheme.Label("SERVER  /  " + trust.ApiOrigin, 36, 559, 445, 19,
                8.2f, foreColor: ElretraTheme.Muted);
            shell.Controls.Add(server);
            loginTip.SetToolTip(server, trust.ApiOrigin);
            // Enter triggers submit and Escape triggers cancel; both stop working while those
            // buttons are disabled during login.
            AcceptButton = _submit;
            CancelButton = _cancel;
            AutoScaleDimensions = new SizeF(96f, 96f);
        }

        private async System.Threading.Tasks.Task SubmitAsync()
        {
            // Only the identity is trimmed; spaces in the password count toward the 12-character
            // minimum.
            var identity = _identity.Text.Trim();
            var password = _password.Text;
            // For example, the identity "ab" with a 12-character password fails here, and no
            // request is sent.
            if (identity.Length < 3 || password.Length < 12)
            {
                _status.ForeColor = ElretraTheme.Error;
                _status.Text = "사용자명 3자 이상, 비밀번호 12자 이상이 필요합니다.";
                return;
            }
            // Disabling both buttons blocks a second login, by click or by Enter, while the first
            // one is still pending.
            _submit.Enabled = false;
            _cancel.Enabled = false;
            _status.ForeColor = ElretraTheme.Muted;
            _status.Text = "인증 중...";
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the following control
                // updates need.
                await _session.LoginAsync(identity, password, _remember.Checked).ConfigureAwait(true);
                // The password is cleared only on success; after a failure it stays in the box so
                // the user can retry.
                _password.Clear();
                _status.ForeColor = ElretraTheme.Success;
                _status.Text = "활성화되었습니다. 게임에서 기능이 켜집니다.";
                Hide();
            }
            catch (SellalixApiException error)
            {
                _status.ForeColor = ElretraTheme.Error;
                _status.Text = "실패: " + error.Message;
            }
            catch (Exception error)
            {
                _status.ForeColor = ElretraTheme.Error;
                _status.Text = "실패: " + error.Message;
            }
            finally
            {
                // Runs even after the Hide on success, so the buttons are usable when the form is
                // shown again.
                _submit.Enabled = true;
                _cancel.Enabled = true;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only closes started by the user are turned into a hide; other reasons, such as
            // application exit, reach the base handler and close the form.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                _password.Clear();
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
