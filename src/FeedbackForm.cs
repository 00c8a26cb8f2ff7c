/*
 * Shows a fixed-size feedback dialog with three labelled text boxes stacked by AddRow, a status
 * label, and send and cancel buttons. Clicking send runs SendAsync. It refuses an empty trimmed
 * message and disables the button while UpdateService.SendFeedbackAsync runs, then shows the text
 * that call returns. On success it clears the message and closes after a short pause; on failure
 * it re-enables the button so the user can try again.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolveRen;

/// <summary>
/// One-way feedback box: the user's message is sent through <see cref="UpdateService"/>.
/// Name and contact are optional; only the message is required.
/// </summary>
public sealed class FeedbackForm : Form
{
    private readonly TextBox _txtName = new();
    private readonly TextBox _txtContact = new();
    private readonly TextBox _txtMessage = new();
    private readonly Label _lblStatus = new();
    private readonly RoundedButton _btnSend = new();

    public FeedbackForm()
    {
        Text = "意见反馈 · TELRAVEL 启动器";
        ClientSize = new Size(520, 430);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Bg;
        ForeColor = Theme.TextPrimary;
        Font = Theme.Ui(10f);

        // Each AddRow call advances y by 24 for the label, plus the box height, plus 12 of
        // spacing, so y goes 18 → 88 → 158 → 344. The status label therefore lands at 348, just
        // above the buttons at 372.
        int y = 18;
        AddRow("称呼（选填）", _txtName, ref y, 34);
        AddRow("联系方式（选填）", _txtContact, ref y, 34);
        AddRow("留言", _txtMessage, ref y, 150, multiline: true);

        _lblStatus.AutoSize = true;
        _lblStatus.Font = Theme.Ui(9.5f);
        _lblStatus.ForeColor = Theme.TextSecondary;
        _lblStatus.Location = new Point(20, y + 4);
        Controls.Add(_lblStatus);

        _btnSend.Text = "提交";
        _btnSend.Font = Theme.Ui(10f);
        _btnSend.ForeColor = Theme.TextPrimary;
        _btnSend.Size = new Size(110, 38);
        _btnSend.Location = new Point(270, 372);
        _btnSend.Click += async (_, _) => await SendAsync();
        Controls.Add(_btnSend);

        var btnCancel = new RoundedButton { Text = "取消", Font = Theme.Ui(10f),
            ForeColor = Theme.TextPrimary, Size = new Size(110, 38), Location = new Point(390, 372) };
        btnCancel.Click += (_, _) => Close();
        Controls.Add(btnCancel);
        // Setting CancelButton lets Esc close the dialog the same way as the cancel button.
        CancelButton = btnCancel;
    }

    private void AddRow(string label, TextBox box, ref int y, int height, bool multiline = false)
    {
        var l = new Label { Text = label, Font = Theme.Ui(10f), ForeColor = Theme.TextPrimary,
            AutoSize = true, Location = new Point(20, y) };
        Controls.Add(l);
        box.Location = new Point(20, y + 24);
        box.Size = new Size(480, height);
        box.Multiline = multiline;
        box.BackColor = Theme.DarkButton;
        box.ForeColor = Theme.TextPrimary;
        box.BorderStyle = BorderStyle.FixedSingle;
        Controls.Add(box);
        y += 24 + height + 12;
    }

    private async Task SendAsync()
    {
        var msg = _txtMessage.Text.Trim();
        // Only the message is checked; name and contact may be empty and are sent trimmed.
        if (msg.Length == 0)
        {
            _lblStatus.Text = "先写点什么再提交吧。";
            _lblStatus.ForeColor = Theme.StatusWarn;
            return;
        }
        // Send is disabled before the await so a second click cannot post the same message twice.
        _btnSend.Enabled = false;
        _lblStatus.Text = "正在提交…";
        _lblStatus.ForeColor = Theme.TextSecondary;

        var (ok, text) = await UpdateService.SendFeedbackAsync(_txtName.Text.Trim(), _txtContact.Text.Trim(), msg);
        _lblStatus.Text = text;
        _lblStatus.ForeColor = ok ? Theme.StatusOk : Theme.StatusFail;
        if (ok)
        {
            _txtMessage.Clear();
            // The pause keeps the success text visible, and the send button stays disabled through
            // it, so nothing can be resent before Close.
            await Task.Delay(900);            // 让人看到"成功"再关
            Close();
        }
        else _btnSend.Enabled = true;
    }
}
