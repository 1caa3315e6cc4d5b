/*
 * Shows a fixed-size dialog that the user cannot close, with a title, the current message, a
 * percentage, a progress bar and a running list of distinct step messages. The constructor lays
 * out every control at absolute positions and seeds the list with the initial message.
 * UpdateStatus clamps the percent and updates the bar and label. A nonblank message also replaces
 * the message text and goes through AddStep, which trims it and drops repeats. These methods touch
 * controls directly, so callers must run them on the form's UI thread.
 */
namespace SetupBootstrapper;

internal sealed class ProgressForm : Form
{
    private readonly Label _messageLabel;
    private readonly Label _percentLabel;
    private readonly ProgressBar _progressBar;
    private readonly ListBox _stepsList;

    public ProgressForm(string title, string initialMessage)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 290);
        Font = new Font("Segoe UI", 9F);
        BackColor = Color.White;
        // Removing the control box hides the title-bar close button, so the dialog stays up until
        // code closes it.
        ControlBox = false;
        ShowInTaskbar = true;

        var titleLabel = new Label
        {
            Text = title,
            Font = new Font("Segoe UI", 12F, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 90, 160),
            Location = new Point(18, 16),
            AutoSize = true
        };

        _messageLabel = new Label
        {
            Text = initialMessage,
            Location = new Point(20, 52),
            Size = new Size(330, 36),
            ForeColor = Color.FromArgb(70, 70, 70)
        };

        // The percent sign comes before the number here and in UpdateStatus, so 42 shows as "%42".
        _percentLabel = new Label
        {
            Text = "%0",
            Location = new Point(370, 52),
            Size = new Size(70, 36),
            TextAlign = ContentAlignment.MiddleRight,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 90, 160)
        };

        _progressBar = new ProgressBar
        {
            Location = new Point(20, 98),
            Size = new Size(420, 18),
            Style = ProgressBarStyle.Continuous,
            Minimum = 0,
            Maximum = 100
        };

        var stepsTitle = new Label
        {
            Text = SetupLocalizationService.Current.Text("setup.progress.steps_title", "Kurulum Adimlari"),
            Location = new Point(20, 128),
            Size = new Size(180, 20),
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = Color.FromArgb(50, 50, 50)
        };

        _stepsList = new ListBox
        {
            Location = new Point(20, 154),
            Size = new Size(420, 92),
            IntegralHeight = false,
            SelectionMode = SelectionMode.One,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(60, 60, 60)
        };

        var hintLabel = new Label
        {
            Text = SetupLocalizationService.Current.Text(
                "setup.progress.hint",
                "Kurulum tamamlanana kadar bu pencereyi kapatmayin."),
            Location = new Point(20, 256),
            Size = new Size(420, 20),
            ForeColor = Color.FromArgb(120, 120, 120)
        };

        Controls.AddRange(new Control[]
        {
            titleLabel,
            _messageLabel,
            _percentLabel,
            _progressBar,
            stepsTitle,
            _stepsList,
            hintLabel
        });

        // Going through AddStep means an initial message that is only whitespace adds no list
        // entry.
        AddStep(initialMessage);
    }

    public void UpdateStatus(int percent, string message)
    {
        // ProgressBar.Value throws outside Minimum..Maximum, so out-of-range input is pinned
        // first: 130 becomes 100 and -5 becomes 0.
        var clampedPercent = Math.Max(0, Math.Min(100, percent));
        _progressBar.Value = clampedPercent;
        _percentLabel.Text = $"%{clampedPercent}";

        // A blank message moves only the bar and percent, and the previous message stays visible.
        if (!string.IsNullOrWhiteSpace(message))
        {
            _messageLabel.Text = message;
            AddStep(message);
        }
    }

    private void AddStep(string message)
    {
        // Trimming makes " Copying " and "Copying" count as the same step.
        var normalized = message.Trim();
        // Contains checks the whole list, so a message seen at any earlier point is skipped and
        // the list keeps the order of first appearance.
        if (normalized.Length == 0 || _stepsList.Items.Contains(normalized))
        {
            return;
        }

        _stepsList.Items.Add(normalized);
        // Scrolls the newest entry into view and selects it so it stands out as the current step.
        _stepsList.TopIndex = _stepsList.Items.Count - 1;
        _stepsList.SelectedIndex = _stepsList.Items.Count - 1;
    }
}
