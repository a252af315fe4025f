/*
 * Builds a borderless, draggable dialog that shows release notes under a coloured header and above
 * a footer band. The constructor first decides whether there are usable illustrations, since that
 * choice sets the dialog width and which notes control is used: a read-only rich text box, or a
 * scrolling panel of labels with the pictures placed among them. The notes height is fixed at
 * construction and fixes `footerTop`, so derived classes call `AddAction` and `AddFooterText` only
 * after the base constructor has run. Every font and image the dialog creates is recorded in a
 * list and disposed with the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

internal class ReleaseNotesDialog : Form
{
    private const int Gutter = 24;
    private const int HeaderHeight = 82;
    private const int FooterHeight = 62;
    private const int ActionWidth = 104;
    private const int ActionHeight = 34;
    private const int ActionGap = 8;
    /// <summary>
    /// Read once at construction; when set, every colour below comes from system colours instead of
    /// the fixed palette.
    /// </summary>
    private readonly bool highContrast = SystemInformation.HighContrast;
    private readonly Color frame;
    private readonly Color primary;
    private readonly Color muted;
    private readonly Color footerColor;
    /// <summary>
    /// Every font made through `DialogFont` is collected here so `Dispose` can release it.
    /// </summary>
    private readonly List<Font> fonts = new List<Font>();
    private readonly List<Image> screenshotImages = new List<Image>();
    private readonly int dialogWidth;
    /// <summary>
    /// Y coordinate of the separator line above the footer; the buttons, the footer text and
    /// `OnPaint` are all laid out from it.
    /// </summary>
    private readonly int footerTop;
    private readonly Image mark;
    internal readonly RichTextBox NotesBox;
    internal readonly ReleaseNotesScroll IllustratedNotes;
    internal readonly Button CloseButton;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);

    internal ReleaseNotesDialog(string title, string heading, string version, string notes, int maximumNotesHeight, ReleaseIllustrations illustrations = null)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = highContrast ? SystemColors.Window : Color.FromArgb(252, 250, 255);
        ForeColor = highContrast ? SystemColors.WindowText : Color.FromArgb(53, 41, 67);
        frame = highContrast ? SystemColors.WindowText : Color.FromArgb(216, 204, 230);
        primary = highContrast ? SystemColors.Highlight : Color.FromArgb(103, 67, 151);
        muted = highContrast ? SystemColors.WindowText : Color.FromArgb(107, 89, 126);
        footerColor = highContrast ? SystemColors.Window : Color.FromArgb(244, 239, 250);
        Color titleBand = highContrast ? SystemColors.Window : Color.FromArgb(61, 43, 84);
        Color titleText = highContrast ? SystemColors.WindowText : Color.White;
        Font = DialogFont(10.5f);

        List<PictureBox> pictures = LoadIllustrations(illustrations);
        string plainNotes = IrisLauncher.PlainNotes(notes);
        // With pictures the dialog is 670 wide, otherwise 570, which gives a text width of 522
        // after the two 24-pixel gutters.
        dialogWidth = pictures.Count == 0 ? 570 : 670;
        int textWidth = dialogWidth - Gutter * 2;
        int textHeight;
        if (pictures.Count > 0)
        {
            IllustratedNotes = BuildIllustratedNotes(plainNotes, illustrations.BeforeSection, pictures, textWidth);
            textHeight = IllustratedNotes.AutoScrollMinSize.Height;
            int workingAreaHeight = Screen.FromPoint(Cursor.Position).WorkingArea.Height;
            int availableHeight = workingAreaHeight - HeaderHeight - FooterHeight - 72;
            // When pictures are shown, the caller's limit is replaced by one based on the screen
            // under the cursor. For example, a working area of 1040 leaves 1040 - 82 - 62 - 72 =
            // 824, which is capped to 550; the result is never below 160.
            maximumNotesHeight = Math.Max(160, Math.Min(550, availableHeight));
        }
        else
        {
            // Plain notes are measured at 12 pixels narrower than the box, with a 10000-pixel
            // height that acts as no height limit.
            textHeight = TextRenderer.MeasureText(plainNotes, Font, new Size(textWidth - 12, 10000), TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height;
        }
        // The box is 14 pixels taller than the text, clamped between 44 and the limit. For
        // example, with a limit of 238 and text 300 high, notesHeight is 238 and footerTop is 82 +
        // 20 + 238 + 14 = 354.
        int notesHeight = Math.Max(44, Math.Min(maximumNotesHeight, textHeight + 14));
        footerTop = HeaderHeight + 20 + notesHeight + 14;
        ClientSize = new Size(dialogWidth, footerTop + FooterHeight);

        // Starts at (1,1) so the one-pixel frame drawn in `OnPaint` stays visible around the
        // header.
        Panel header = new Panel { Bounds = new Rectangle(1, 1, dialogWidth - 2, HeaderHeight - 1), BackColor = titleBand };
        // With no version line, the title is made taller and moved down so it sits centred in the
        // band; otherwise it moves up to make room for the subtitle at y 49.
        Label titleLabel = new Label { Text = heading, Font = DialogFont(18f, true), ForeColor = titleText, UseMnemonic = false, Bounds = new Rectangle(72, version == "" ? 18 : 12, 435, version == "" ? 48 : 36), TextAlign = ContentAlignment.MiddleLeft };
        // Because the form has no border, the header and its child controls are made to start a
        // window move when pressed.
        header.MouseDown += DragCaption;
        titleLabel.MouseDown += DragCaption;
        header.Controls.Add(titleLabel);
        if (version != "")
        {
            Label subtitle = new Label { Text = version, Font = DialogFont(9.5f), UseMnemonic = false, ForeColor = highContrast ? titleText : Color.FromArgb(228, 216, 240), Bounds = new Rectangle(74, 49, 400, 20) };
            subtitle.MouseDown += DragCaption;
            header.Controls.Add(subtitle);
        }
        // The icon is taken from the running assembly's file. Its bitmap copy is kept in `mark` so
        // that `Dispose` can release it after the icon itself is disposed.
        using (Icon icon = Icon.ExtractAssociatedIcon(typeof(ReleaseNotesDialog).Assembly.Location))
        {
            if (icon != null)
            {
                mark = icon.ToBitmap();
                PictureBox logo = new PictureBox { Image = mark, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(Gutter, 23, ActionHeight, ActionHeight), TabStop = false };
                logo.MouseDown += DragCaption;
                header.Controls.Add(logo);
            }
        }
        CloseButton = new Button { Text = "×", AccessibleName = "Close", Font = DialogFont(15f), Bounds = new Rectangle(dialogWidth - 54, 10, ActionHeight, ActionHeight), FlatStyle = FlatStyle.Flat, BackColor = titleBand, ForeColor = titleText, UseVisualStyleBackColor = false, DialogResult = DialogResult.Cancel, TabStop = false };
        CloseButton.FlatAppearance.BorderSize = 0;
        CloseButton.FlatAppearance.MouseOverBackColor = highContrast ? SystemColors.ControlDark : Color.FromArgb(85, 63, 114);
        CloseButton.FlatAppearance.MouseDownBackColor = CloseButton.FlatAppearance.MouseOverBackColor;
        CloseButton.Click += (sender, args) => Close();
        header.Controls.Add(CloseButton);
        // Escape closes the dialog through this button unless a derived class assigns another
        // cancel button.
        CancelButton = CloseButton;
        Controls.Add(header);

        if (IllustratedNotes != null)
        {
            IllustratedNotes.Bounds = new Rectangle(Gutter, 102, textWidth, notesHeight);
            Controls.Add(IllustratedNotes);
        }
        else
        {
            NotesBox = new RichTextBox
            {
                Text = plainNotes.Replace("\n", Environment.NewLine),
                Font = Font,
                Bounds = new Rectangle(Gutter, 102, textWidth, notesHeight),
                AccessibleName = "Release notes",
                BackColor = BackColor,
                ForeColor = ForeColor,
                ReadOnly = true,
                Multiline = true,
                WordWrap = true,
                DetectUrls = false,
                ScrollBars = RichTextBoxScrollBars.Vertical,
                BorderStyle = BorderStyle.None,
                TabIndex = 0
            };
            // The first line is made bold only when it ends within 64 characters and is followed
            // at once by a "- " bullet line, so a short title line over a list is treated as a
            // heading.
            int firstBreak = plainNotes.IndexOf('\n');
            if (firstBreak > 0 && firstBreak <= 64 && plainNotes.IndexOf("\n- ", StringComparison.Ordinal) == firstBreak)
            {
                NotesBox.Select(0, firstBreak);
                NotesBox.SelectionFont = DialogFont(10.5f, true);
            }
            int offset = 0;
            // Offsets are counted on `plainNotes`, adding one for each '\n' removed by `Split`, so
            // each "- " line can be selected and given a 10-pixel hanging indent for its wrapped
            // lines.
            foreach (string line in plainNotes.Split('\n'))
            {
                if (line.StartsWith("- ", StringComparison.Ordinal))
                {
                    NotesBox.Select(offset, line.Length);
                    NotesBox.SelectionHangingIndent = 10;
                }
                offset += line.Length + 1;
            }
            // Collapses the selection left over from the formatting, so no text appears
            // highlighted.
            NotesBox.Select(0, 0);
            Controls.Add(NotesBox);
        }
    }

    private List<PictureBox> LoadIllustrations(ReleaseIllustrations illustrations)
    {
        List<PictureBox> pictures = new List<PictureBox>();
        if (illustrations == null) return pictures;
        foreach (string path in illustrations.Paths)
        {
            try
            {
                var file = new System.IO.FileInfo(path);
                // Files that are missing, shorter than 24 bytes or larger than 2 MiB are skipped.
                // A file that fails to open or decode is also skipped by the empty catch below.
                if (!file.Exists || file.Length < 24 || file.Length > 2097152) continue;
                using (System.IO.FileStream stream = file.OpenRead())
                using (Image original = Image.FromStream(stream, true, true))
                {
                    // Images larger than 8,000,000 pixels are skipped; the multiplication is done
                    // as long so that it cannot overflow.
                    if ((long)original.Width * original.Height > 8000000) continue;
                    // Copies the image into its own bitmap so that it stays usable after the
                    // stream and the decoded original are disposed.
                    Bitmap bitmap = new Bitmap(original);
                    screenshotImages.Add(bitmap);
                    pictures.Add(new PictureBox
                    {
                        Image = bitmap,
                        SizeMode = PictureBoxSizeMode.Zoom,
                        TabStop = false,
                        AccessibleName = System.Text.RegularExpressions.Regex.Replace(System.IO.Path.GetFileNameWithoutExtension(path), @"^\d+-", "").Replace('-', ' ')
                    });
                }
            }
            catch (Exception)
            {
            }
        }
        return pictures;
    }

    private ReleaseNotesScroll BuildIllustratedNotes(string notes, string beforeSection, List<PictureBox> pictures, int width)
    {
        ReleaseNotesScroll scroll = new ReleaseNotesScroll { BackColor = BackColor, TabIndex = 0 };
        // Leaves room for the vertical scroll bar plus 8 pixels, so that labels never sit under
        // it.
        int childWidth = width - SystemInformation.VerticalScrollBarWidth - 8;
        int top = 0;
        bool inserted = false;
        Font headingFont = DialogFont(11f, true);
        // Blocks are separated by a blank line, which may contain spaces or tabs; empty blocks are
        // skipped.
        foreach (string block in System.Text.RegularExpressions.Regex.Split(notes, @"\n[ \t]*\n"))
        {
            if (block == "") continue;
            if (!inserted && string.Equals(block, beforeSection, StringComparison.Ordinal))
            {
                top = AddIllustrations(scroll, pictures, childWidth, top);
                inserted = true;
            }
            // A block is treated as a heading when it is one line of at most 36 characters not
            // ending in a period. Headings get the bold 11-point font and a 3-pixel gap after them
            // instead of 12.
            bool heading = block.Length <= 36 && !block.Contains("\n") && !block.EndsWith(".", StringComparison.Ordinal);
            Font blockFont = heading ? headingFont : Font;
            int height = TextRenderer.MeasureText(block, blockFont, new Size(childWidth, 10000), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 4;
            scroll.Controls.Add(new Label { Text = block, Font = blockFont, UseMnemonic = false, Bounds = new Rectangle(0, top, childWidth, height) });
            top += height + (heading ? 3 : 12);
        }
        if (!inserted) top = AddIllustrations(scroll, pictures, childWidth, top);
        // The running total becomes the scrollable height, and the constructor also reads it back
        // as the text height.
        scroll.AutoScrollMinSize = new Size(0, top);
        return scroll;
    }

    private static int AddIllustrations(Panel panel, List<PictureBox> pictures, int width, int top)
    {
        // All pictures share one width: the smallest of 500, the available width and each
        // picture's own width, so none is ever scaled up.
        int contentWidth = Math.Min(width, 500);
        foreach (PictureBox picture in pictures) contentWidth = Math.Min(contentWidth, picture.Image.Width);
        int left = (width - contentWidth) / 2;
        foreach (PictureBox picture in pictures)
        {
            var image = picture.Image;
            // The height keeps the aspect ratio and is at least 1. For example, an 800×600 image
            // at a width of 500 is 375 high.
            var height = Math.Max(1, (int)Math.Round(image.Height * ((double)contentWidth / image.Width)));
            picture.SetBounds(left, top, contentWidth, height);
            panel.Controls.Add(picture);
            top += height + 12;
        }
        return top;
    }

    protected Button AddAction(string text, DialogResult result, int position, bool emphasized)
    {
        Color color = emphasized ? primary : BackColor;
        Button button = new Button
        {
            Text = text,
            DialogResult = result,
            Font = DialogFont(10f, emphasized),
            Bounds = new Rectangle(dialogWidth - Gutter - ActionWidth - position * (ActionWidth + ActionGap), footerTop + 14, ActionWidth, ActionHeight),
            BackColor = color,
            ForeColor = emphasized ? (highContrast ? SystemColors.HighlightText : Color.White) : ForeColor,
            UseVisualStyleBackColor = false,
            FlatStyle = FlatStyle.Flat,
            TabIndex = 2 - position
        };
        button.FlatAppearance.BorderColor = emphasized ? primary : frame;
        button.FlatAppearance.MouseOverBackColor = highContrast ? color : (emphasized ? Color.FromArgb(83, 51, 130) : Color.FromArgb(236, 226, 247));
        button.FlatAppearance.MouseDownBackColor = button.FlatAppearance.MouseOverBackColor;
        Controls.Add(button);
        return button;
    }

    protected void AddFooterText(string text)
    {
        // The label fills the footer to the left of two action buttons: at width 570 it is 570 -
        // 72 - 208 - 8 = 282 wide.
        Controls.Add(new Label { Text = text, UseMnemonic = false, ForeColor = muted, BackColor = footerColor, Font = DialogFont(9f), TextAlign = ContentAlignment.MiddleLeft, Bounds = new Rectangle(Gutter, footerTop + 14, dialogWidth - Gutter * 3 - ActionWidth * 2 - ActionGap, ActionHeight) });
    }

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams parameters = base.CreateParams;
            parameters.ClassStyle |= 0x00020000; // System drop shadow.
            return parameters;
        }
    }

    protected override void OnPaint(PaintEventArgs args)
    {
        base.OnPaint(args);
        // The form has no system border, so the footer band, its separator line and a one-pixel
        // outer frame are all drawn here.
        using (var footer = new SolidBrush(footerColor)) args.Graphics.FillRectangle(footer, 1, footerTop + 1, ClientSize.Width - 2, FooterHeight - 2);
        using (var border = new Pen(frame))
        {
            args.Graphics.DrawLine(border, 1, footerTop, ClientSize.Width - 2, footerTop);
            args.Graphics.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }

    private Font DialogFont(float size, bool bold = false)
    {
        // The font is recorded so that `Dispose` can release it.
        Font font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
        fonts.Add(font);
        return font;
    }

    private void DragCaption(object sender, MouseEventArgs args)
    {
        if (args.Button != MouseButtons.Left) return;
        Point screenPoint = Cursor.Position;
        // Releases the mouse capture the control took on MouseDown. The caption-click message then
        // makes the system run its normal window-move loop, with the screen point packed as Y in
        // the high word and X in the low word.
        ReleaseCapture();
        const uint WM_NCLBUTTONDOWN = 0x00A1;
        const int HTCAPTION = 2;
        SendMessage(Handle, WM_NCLBUTTONDOWN, new IntPtr(HTCAPTION), new IntPtr((screenPoint.Y << 16) | (screenPoint.X & 0xFFFF)));
    }

    protected override void Dispose(bool disposing)
    {
        // The controls are disposed by the base call first, and only then the images and fonts
        // they used.
        base.Dispose(disposing);
        if (disposing)
        {
            if (mark != null) mark.Dispose();
            foreach (Image screenshot in screenshotImages) screenshot.Dispose();
            foreach (Font font in fonts) font.Dispose();
            fonts.Clear();
        }
    }
}

sealed class UpdatePrompt : ReleaseNotesDialog
{
    internal readonly Button UpdateButton;
    internal readonly Button LaterButton;

    internal UpdatePrompt(UpdateInfo update)
        : base("Iris update", "Iris " + update.Tag.Substring(1) + " is available", "", update.Notes, 238)
    {
        // "Not now" sits to the left of "Update", which is in the rightmost slot.
        LaterButton = AddAction("Not now", DialogResult.No, 1, false);
        UpdateButton = AddAction("Update", DialogResult.Yes, 0, true);
        AddFooterText("Your settings and saved history will be kept.");
        // Enter, Escape and the initial focus all go to "Not now", so a stray key press never
        // starts the update.
        AcceptButton = LaterButton;
        CancelButton = LaterButton;
        ActiveControl = LaterButton;
    }
}

sealed class ReleaseNotesWindow : ReleaseNotesDialog
{
    internal readonly Button OpenButton;

    internal ReleaseNotesWindow(string tag, string notes, ReleaseIllustrations illustrations = null)
        : base("New in Iris " + tag.Substring(1), "What's new", "Iris " + tag.Substring(1), notes, 224, illustrations)
    {
        // "Open Iris" takes the rightmost slot and is the default button for Enter.
        OpenButton = AddAction("Open Iris", DialogResult.OK, 0, true);
        AcceptButton = OpenButton;
        ActiveControl = OpenButton;
    }
}
