using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Windows.Forms;

namespace JsEngine
{
    /// <summary>
    /// One form class with two layouts. The constructor with a string array of entries builds a
    /// password dialog with one label and one masked box per non-empty entry. The constructor that
    /// also takes a description builds a drop-down picker.
    /// </summary>
    public class FormsProgram : Form
    {
        private List<TextBox> passwordBoxes;
        private Label descLabel;
        private ComboBox comboBox;
        private Button buttonOk;
        private Button buttonCancel;
        /// <summary>
        /// Labels take even tab indices and boxes odd ones, so each label sits just before its box
        /// in tab order. For entry 1, the label is 2 and the box is 3.
        /// </summary>
        private Label createPasswordLabel(int count)
        {
            var label = new Label()
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 14.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0))),
                Location = new Point(8, 9),
                Name = string.Format("passLabel{0}", count),
                Size = new Size(0, 31),
                TabIndex = count * 2 + 0,
                Text = ""
            };
            label.Resize += DescLabel_Resize;
            return label;
        }
        private TextBox createPasswordBox(int count)
        {
            var box = new TextBox
            {
                Anchor = (AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right,
                Location = new Point(13, 30),
                Name = string.Format("textBox{0}", count),
                PasswordChar = '*',
                Size = new Size(775, 20),
                TabIndex = count * 2 + 1
            };
            // Stretch the box so it has the same margin on both sides. With a client width of 284
            // and a left of 13, the width is 258.
            box.Width = ClientSize.Width - 2 * box.Left;
            return box;
        }
        /// <summary>
        /// Only non-empty entries get a box. The result follows their order, so its indices do not
        /// line up with the constructor's array when entries were skipped.
        /// </summary>
        public string[] Passwords()
        {
            return passwordBoxes.Select(b => b.Text).ToArray();
        }
        public FormsProgram(string title, string[] entries)
        {
            Activated += FormsProgram_Activated;
            // Must run before the loop: it sets the starting client size, which the boxes size
            // themselves from, and creates the buttons whose tab indices are set below.
            InitializePassword(title);
            this.passwordBoxes = new List<TextBox>();
            int y = 5;
            foreach (var entry in entries)
            {
                // A null or empty entry produces neither a label nor a box.
                if (string.IsNullOrEmpty(entry)) continue;
                Label label = createPasswordLabel(passwordBoxes.Count);
                label.Location = new Point(label.Location.X, y);
                Controls.Add(label);
                // Text is set after the location and the Resize handler are in place, so the
                // AutoSize growth can widen the form to fit a long label.
                label.Text = entry;
                y = label.Bottom + 5;
                var passboxes = createPasswordBox(passwordBoxes.Count);
                passboxes.Location = new Point(passboxes.Location.X, y);
                Controls.Add(passboxes);
                y = passboxes.Bottom + 5;
                passwordBoxes.Add(passboxes);
            }
            // Put the buttons after the last box in tab order. With two boxes, OK is 6 and Cancel
            // is 7.
            buttonOk.TabIndex = passwordBoxes.Count * 2 + 2;
            buttonCancel.TabIndex = passwordBoxes.Count * 2 + 3;
            // The buttons are anchored to the bottom, so adding the stacked height y moves them
            // below the last box.
            ClientSize = new Size(ClientSize.Width, ClientSize.Height + y);
            CenterToScreen();
            TopMost = true;
            Shown += FormsProgram_Shown;
        }
        /// <summary>
        /// Both handlers keep the dialog topmost and in front each time it is activated or shown.
        /// </summary>
        private void FormsProgram_Activated(object sender, EventArgs e)
        {
            TopMost = true;
            this.BringToFront();
            TopMost = true;
        }
        private void FormsProgram_Shown(object sender, EventArgs e)
        {
            TopMost = true;
            Activate();
            this.BringToFront();
            TopMost = true;
        }
        private void InitializePassword(string title)
        {
            buttonOk = new Button();
            buttonCancel = new Button();
            SuspendLayout();
            buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            buttonOk.Location = new Point(12, 9);
            buttonOk.Name = "buttonOk";
            buttonOk.Size = new Size(75, 23);
            buttonOk.TabIndex = 2;
            buttonOk.Text = "OK";
            buttonOk.UseVisualStyleBackColor = true;
            buttonOk.DialogResult = DialogResult.OK;
            buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(197, 9);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(75, 23);
            buttonCancel.TabIndex = 3;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            buttonCancel.DialogResult = DialogResult.Cancel;
            AcceptButton = buttonOk;
            CancelButton = buttonCancel;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(284, 45);
            Controls.Add(buttonCancel);
            Controls.Add(buttonOk);
            Name = "PasswordForm";
            Text = title;
            Icon = (Icon)new System.ComponentModel.ComponentResourceManager(typeof(FormsProgram)).GetObject("nIcon");
            ResumeLayout(false);
            PerformLayout();
            // Taken after layout, so the form cannot shrink below its initial size.
            // DescLabel_Resize may raise it later.
            MinimumSize = Size;
            TopMost = true;
        }
        private void InitializeCombo(string title)
        {
            descLabel = new Label();
            comboBox = new ComboBox();
            buttonOk = new Button();
            buttonCancel = new Button();
            SuspendLayout();
            descLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            descLabel.AutoSize = true;
            descLabel.Font = new Font("Segoe UI Semibold", 14.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            descLabel.Location = new Point(8, 9);
            descLabel.Name = "descLabel";
            descLabel.Size = new Size(0, 31);
            descLabel.TabIndex = 0;
            descLabel.Text = "";
            comboBox.Anchor = (AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right;
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox.FormattingEnabled = true;
            comboBox.Location = new Point(12, 46);
            comboBox.Name = "comboBox";
            comboBox.Size = new Size(260, 21);
            comboBox.TabIndex = 1;
            buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            buttonOk.Location = new Point(12, 99);
            buttonOk.Name = "buttonOk";
            buttonOk.Size = new Size(75, 23);
            buttonOk.TabIndex = 2;
            buttonOk.Text = "OK";
            buttonOk.UseVisualStyleBackColor = true;
            buttonOk.DialogResult = DialogResult.OK;
            buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(197, 99);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(75, 23);
            buttonCancel.TabIndex = 3;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            buttonCancel.DialogResult = DialogResult.Cancel;
            AcceptButton = buttonOk;
            CancelButton = buttonCancel;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(284, 135);
            Controls.Add(buttonCancel);
            Controls.Add(buttonOk);
            Controls.Add(comboBox);
            Controls.Add(descLabel);
            Name = "ComboForm";
            Text = title;
            Icon = (Icon)new System.ComponentModel.ComponentResourceManager(typeof(FormsProgram)).GetObject("nIcon");
            ResumeLayout(false);
            PerformLayout();
            MinimumSize = Size;
            TopMost = true;
        }
        /// <summary>
        /// Entries must not be empty: selecting index 0 on an empty list throws.
        /// </summary>
        public FormsProgram(string title, string desc, string[] entries)
        {
            Activated += FormsProgram_Activated;
            InitializeCombo(title);
            comboBox.Items.AddRange(entries);
            comboBox.SelectedIndex = 0;
            // Widen the drop-down to the widest item text, and keep the form's minimum width at
            // least that wide.
            using (var graphics = comboBox.CreateGraphics())
            {
                var maxWidth = 0f;
                foreach (var item in comboBox.Items)
                    maxWidth = Math.Max(maxWidth, graphics.MeasureString(item.ToString(), comboBox.Font).Width);

                if (comboBox.DropDownWidth < maxWidth)
                {
                    comboBox.DropDownWidth = (int)maxWidth;

                    MinimumSize = new Size(Math.Max(comboBox.DropDownWidth, MinimumSize.Width), MinimumSize.Height);
                }
            }
            // The handler is attached before the text is set, so the description's AutoSize growth
            // widens the form.
            descLabel.Resize += DescLabel_Resize;
            descLabel.Text = desc;
            comboBox.Focus();
            CenterToScreen();
            TopMost = true;
            Shown += FormsProgram_Shown;
        }

        /// <summary>
        /// Widens the form, never narrows it, when the label's right edge plus its margin passes
        /// the client width. A right edge of 300 plus a margin of 3 gives 303, so the client width
        /// becomes 303.
        /// </summary>
        private void DescLabel_Resize(object sender, EventArgs e)
        {
            var label = sender as Label;
            int descLabelWidth = label.Right + label.Margin.Right;
            if (descLabelWidth > ClientSize.Width)
            {
                ClientSize = new Size(Math.Max(descLabelWidth, ClientSize.Width), ClientSize.Height);
                MinimumSize = new Size(Math.Max(descLabelWidth, Size.Width), MinimumSize.Height);
            }
        }
        public string SelectedEntry
        {
            get
            {
                // Null for the password layout, where no combo box exists.
                return comboBox?.SelectedItem?.ToString();
            }
        }
    }
}
