/*
 * Builds a fixed-size WinForms window where the user picks a .wvs or .asz file by drag-and-drop,
 * an open dialog or a constructor argument, and chooses an output zip path. Every way of choosing
 * a file goes through SetInput, which checks the extension, fills both path boxes and clears state
 * left from the previous run. StartConvert settles the output path, uses the _busy flag and
 * disabled buttons to lock the UI, and runs Converter.Convert on a BackgroundWorker. Progress
 * messages from Converter go to the detail label and the log box. A successful run records
 * _lastOutput, and OpenOutput uses it to highlight the zip in Explorer through shell32, falling
 * back to the clipboard.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace KrlReader
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Read-only, so only SetInput fills it, and only with a path that existed and had an
        /// accepted extension when it was chosen.
        /// </summary>
        private readonly TextBox _fileBox;
        /// <summary>
        /// The user can edit this box. SetInput and ChooseOutput overwrite it, and StartConvert may
        /// replace it with a fallback path.
        /// </summary>
        private readonly TextBox _outBox;
        private readonly Button _chooseBtn;
        private readonly Button _outBtn;
        private readonly Button _convertBtn;
        private readonly Button _openBtn;
        private readonly Label _status;
        private readonly Label _detail;
        private readonly ProgressBar _bar;
        private readonly TextBox _logBox;
        private readonly DropPanel _drop;
        private readonly PictureBox _logo;
        private readonly PictureBox _qr;

        /// <summary>
        /// Prevents a second conversion from starting while a worker runs. It is set in
        /// StartConvert and cleared in RunWorkerCompleted, and both run on the UI thread.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set only after a successful conversion and cleared by SetInput, so OpenOutput never
        /// opens the output of an earlier input.
        /// </summary>
        private string _lastOutput;

        /// <summary>
        /// Passes null, so the form opens with no file selected.
        /// </summary>
        public MainForm() : this(null) { }

        /// <summary>
        /// Places every control with absolute SetBounds coordinates inside the 760x670 client area.
        /// initialFile is applied at the end because SetInput writes to several of the controls
        /// created here.
        /// </summary>
        public MainForm(string initialFile)
        {
            Text = "KRL-Reader转换器 V1.0";
            ClientSize = new Size(760, 670);
            StartPosition = FormStartPosition.CenterScreen;
            // A fixed border with no maximize keeps the absolute layout from being stretched.
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.FromArgb(243, 246, 252);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            AllowDrop = true;
            // Reads the icon embedded in the running executable. If that fails, the form keeps the
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { /* 图标提取失败时沿用默认图标 */ }

            Label title = new Label();
            title.Text = "KRL-Reader转换器";
            title.Font = new Font("Microsoft YaHei UI", 20F, FontStyle.Bold, GraphicsUnit.Point);
            title.ForeColor = Color.FromArgb(12, 36, 74);
            title.AutoSize = false;
            title.SetBounds(94, 14, 620, 40);
            Controls.Add(title);

            Label versionBadge = new Label();
            versionBadge.Text = "V1.0";
            versionBadge.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            versionBadge.ForeColor = Color.FromArgb(37, 99, 235);
            versionBadge.BackColor = Color.FromArgb(232, 241, 255);
            versionBadge.TextAlign = ContentAlignment.MiddleCenter;
            versionBadge.SetBounds(380, 22, 54, 24);
            Controls.Add(versionBadge);
            // Controls added later sit lower in the z-order. The badge's bounds (x 380–434) fall
            // inside the title label (x 94–714), so it must be raised to be seen.
            versionBadge.BringToFront();

            Label subtitle = new Label();
            subtitle.Text = "将WVS/ASZ转换为KRL阅读器小程序可用文件";
            subtitle.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
            subtitle.ForeColor = Color.FromArgb(100, 116, 139);
            subtitle.AutoSize = false;
            subtitle.SetBounds(96, 56, 640, 24);
            Controls.Add(subtitle);

            _logo = new PictureBox();
            _logo.SetBounds(28, 18, 52, 52);
            _logo.SizeMode = PictureBoxSizeMode.Zoom;
            _logo.BackColor = Color.Transparent;
            if (Icon != null)
            {
                // 取 48px 尺寸的窗口图标作为 logo
                try
                {
                    // Asks for the 48x48 image, or the closest size the icon has. The Icon is
                    // disposed right away, while the bitmap made from it stays with the
                    // PictureBox.
                    using (Icon ico48 = new Icon(Icon, 48, 48))
                        _logo.Image = ico48.ToBitmap();
                }
                catch { /* 提取失败则不显示 logo */ }
            }
            Controls.Add(_logo);

            _drop = new DropPanel();
            _drop.SetBounds(28, 96, 704, 96);
            _drop.AllowDrop = true;
            _drop.DragEnter += OnDragEnter;
            _drop.DragDrop += OnDragDrop;
            Controls.Add(_drop);

            Label dropText = new Label();
            dropText.Text = "把 .wvs 或 .asz 文件拖到这里";
            dropText.Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold, GraphicsUnit.Point);
            dropText.ForeColor = Color.FromArgb(37, 99, 235);
            dropText.TextAlign = ContentAlignment.MiddleCenter;
            dropText.SetBounds(0, 18, 704, 28);
            // Both labels cover most of the panel, and a drop goes to the control under the
            // cursor. So each label wires the same handlers as the panel, or drops on the text
            // would be lost.
            dropText.AllowDrop = true;
            dropText.DragEnter += OnDragEnter;
            dropText.DragDrop += OnDragDrop;
            _drop.Controls.Add(dropText);

            Label dropHint = new Label();
            dropHint.Text = "支持 WorkVisual 的 .wvs，以及 ProjectRoot 的 .asz";
            dropHint.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            dropHint.ForeColor = Color.FromArgb(125, 139, 159);
            dropHint.TextAlign = ContentAlignment.MiddleCenter;
            dropHint.SetBounds(0, 50, 704, 24);
            dropHint.AllowDrop = true;
            dropHint.DragEnter += OnDragEnter;
            dropHint.DragDrop += OnDragDrop;
            _drop.Controls.Add(dropHint);

            // The arguments are text, x, y, width, height, back colour and fore colour.
            _chooseBtn = MakeButton("选择文件…", 28, 206, 118, 36, Color.White, Color.FromArgb(37, 99, 235));
            _chooseBtn.Click += delegate { ChooseFile(); };
            Controls.Add(_chooseBtn);

            _fileBox = new TextBox();
            _fileBox.SetBounds(154, 208, 578, 30);
            _fileBox.Font = new Font("Consolas", 9.5F);
            _fileBox.BackColor = Color.White;
            _fileBox.ReadOnly = true;
            Controls.Add(_fileBox);

            Label outLabel = new Label();
            outLabel.Text = "输出 zip";
            outLabel.SetBounds(28, 254, 66, 24);
            outLabel.ForeColor = Color.FromArgb(71, 85, 105);
            Controls.Add(outLabel);

            _outBox = new TextBox();
            _outBox.SetBounds(96, 252, 536, 30);
            _outBox.Font = new Font("Consolas", 9.5F);
            _outBox.BackColor = Color.White;
            Controls.Add(_outBox);

            _outBtn = MakeButton("浏览…", 640, 250, 92, 32, Color.White, Color.FromArgb(71, 85, 105));
            _outBtn.Click += delegate { ChooseOutput(); };
            Controls.Add(_outBtn);

            _convertBtn = MakeButton("开始转换", 28, 300, 170, 44, Color.FromArgb(37, 99, 235), Color.White);
            _convertBtn.Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Bold, GraphicsUnit.Point);
            _convertBtn.Click += delegate { StartConvert(); };
            Controls.Add(_convertBtn);

            _openBtn = MakeButton("打开输出目录", 206, 300, 140, 44, Color.White, Color.FromArgb(37, 99, 235));
            // Stays disabled until a conversion succeeds, because there is no output to open
            // before then.
            _openBtn.Enabled = false;
            _openBtn.Click += delegate { OpenOutput(); };
            Controls.Add(_openBtn);

            _bar = new ProgressBar();
            _bar.SetBounds(28, 358, 704, 8);
            // Continuous while idle. StartConvert switches it to Marquee for the run, and the
            // completion handler switches it back.
            _bar.Style = ProgressBarStyle.Continuous;
            Controls.Add(_bar);

            _status = new Label();
            _status.Text = "等待选择文件";
            _status.ForeColor = Color.FromArgb(51, 65, 85);
            _status.SetBounds(28, 372, 704, 22);
            Controls.Add(_status);

            _detail = new Label();
            _detail.Text = "";
            _detail.ForeColor = Color.FromArgb(125, 139, 159);
            _detail.Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point);
            _detail.SetBounds(28, 392, 704, 20);
            Controls.Add(_detail);

            _logBox = new TextBox();
            _logBox.SetBounds(28, 416, 704, 62);
            _logBox.Multiline = true;
            _logBox.ReadOnly = true;
            _logBox.ScrollBars = ScrollBars.Vertical;
            _logBox.BackColor = Color.White;
            _logBox.Font = new Font("Consolas", 8.5F);
            _logBox.ForeColor = Color.FromArgb(71, 85, 105);
            Controls.Add(_logBox);

            // ── 底部开发者信息带 ──
            // 白底面板，顶部绘制一条浅色分隔线。
            Panel footer = new Panel();
            // Covers the window from y 492 to the bottom. The footer labels are siblings on the
            // form, not children of this panel, so each sets a white back colour to blend with it.
            footer.SetBounds(0, 492, 760, 178);
            footer.BackColor = Color.White;
            footer.Paint += delegate(object s, PaintEventArgs e)
            {
                // Draws a 1-pixel separator along the panel's top edge.
                using (Pen p = new Pen(Color.FromArgb(226, 232, 240)))
                    e.Graphics.DrawLine(p, 0, 0, footer.Width, 0);
            };

            // 名片标题：开发者信息
            Label devTitle = new Label();
            devTitle.Text = "开发者信息";
            devTitle.Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold, GraphicsUnit.Point);
            devTitle.ForeColor = Color.FromArgb(15, 23, 42);
            devTitle.BackColor = Color.White;
            devTitle.SetBounds(28, 508, 200, 22);
            Controls.Add(devTitle);

            // 工具站链接：点击打开浏览器
            LinkLabel website = new LinkLabel();
            website.Text = "官方网站：www.tools.example";
            website.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            website.LinkColor = Color.FromArgb(37, 99, 235);
            website.LinkBehavior = LinkBehavior.HoverUnderline;
            // The link area spans the whole text, so hovering anywhere on it underlines the text.
            website.LinkArea = new LinkArea(0, website.Text.Length);
            website.BackColor = Color.White;
            website.SetBounds(28, 534, 300, 22);
            // Handles Click rather than LinkClicked, so a click anywhere on the label opens the
            // site. Any failure to launch the browser is swallowed.
            website.Click += delegate
            {
                try { System.Diagnostics.Process.Start("http://www.tools.example"); }
                catch { /* 浏览器未响应则忽略 */ }
            };
            Controls.Add(website);

            // 微信公众号名称
            Label officialLabel = new Label();
            officialLabel.Text = "微信公众号：示例工具号";
            officialLabel.ForeColor = Color.FromArgb(71, 85, 105);
            officialLabel.BackColor = Color.White;
            officialLabel.SetBounds(28, 558, 300, 22);
            Controls.Add(officialLabel);

            // 页脚说明（两行）
            Label footNote = new Label();
            footNote.Text = "本地转换，不上传文件\r\n支持 .wvs / .asz";
            footNote.ForeColor = Color.FromArgb(148, 163, 184);
            footNote.Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point);
            footNote.BackColor = Color.White;
            footNote.SetBounds(28, 590, 300, 42);
            Controls.Add(footNote);

            // 版本小字
            Label verTiny = new Label();
            verTiny.Text = "版本 V1.0";
            verTiny.ForeColor = Color.FromArgb(148, 163, 184);
            verTiny.Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point);
            verTiny.BackColor = Color.White;
            verTiny.SetBounds(28, 634, 120, 20);
            Controls.Add(verTiny);

            // 小程序二维码（资源 MiniappQr）
            _qr = new PictureBox();
            _qr.SetBounds(596, 500, 128, 128);
            _qr.SizeMode = PictureBoxSizeMode.Zoom;
            _qr.BackColor = Color.White;
            _qr.BorderStyle = BorderStyle.FixedSingle;
            // If the resource is missing or unreadable this is null, and the box shows only its
            // border.
            _qr.Image = LoadImageResource("MiniappQr");
            Controls.Add(_qr);

            ToolTip tip = new ToolTip();
            tip.SetToolTip(_qr, "微信扫一扫，手机也可以看库卡程序");

            // 二维码下方文字说明
            Label qrNote = new Label();
            qrNote.Text = "微信扫一扫，手机也可以看库卡程序";
            qrNote.ForeColor = Color.FromArgb(100, 116, 139);
            qrNote.Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point);
            qrNote.TextAlign = ContentAlignment.TopCenter;
            qrNote.BackColor = Color.White;
            qrNote.SetBounds(560, 632, 200, 30);
            Controls.Add(qrNote);

            // Added last so it sits at the back of the z-order, below the footer labels and the QR
            // box added earlier.
            Controls.Add(footer);

            // Empty or null means no preselection. SetInput still checks that the file exists and
            // has an accepted extension.
            if (!string.IsNullOrEmpty(initialFile))
                SetInput(initialFile);
        }

        // 从嵌入资源读取图片，复制为独立位图后释放源图像
        private static Image LoadImageResource(string name)
        {
            // The manifest resource name must match exactly. A missing resource gives a null
            // stream, and any decode error also returns null.
            try
            {
                using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    if (s == null) return null;
                    // Copies the image into a new Bitmap because an image from Image.FromStream
                    // needs its stream kept open, and the stream here is disposed on return.
                    using (Image src = Image.FromStream(s))
                        return new Bitmap(src);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Gives every button the same flat style, a light 1px border and a hand cursor. The caller
        /// sets the position, size and colours.
        /// </summary>
        private static Button MakeButton(string text, int x, int y, int w, int h, Color back, Color fore)
        {
            Button b = new Button();
            b.Text = text;
            b.SetBounds(x, y, w, h);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = Color.FromArgb(205, 218, 235);
            b.BackColor = back;
            b.ForeColor = fore;
            b.Cursor = Cursors.Hand;
            return b;
        }

        // ── 拖拽 & 选择 ──

        private void OnDragEnter(object sender, DragEventArgs e)
        {
            // Accepts only file-list drags and shows the copy cursor for them. Anything else is
            // refused.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.Copy;
            else
                e.Effect = DragDropEffects.None;
        }

        private void OnDragDrop(object sender, DragEventArgs e)
        {
            // Takes only the first path. Other dropped files are ignored, and SetInput validates
            // the one it gets.
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files != null && files.Length > 0)
                SetInput(files[0]);
        }

        private void ChooseFile()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Title = "选择 .wvs 或 .asz";
                // The second filter lets any file be picked, but SetInput still rejects extensions
                // other than .wvs and .asz.
                d.Filter = "WorkVisual / ProjectRoot (*.wvs;*.asz)|*.wvs;*.asz|所有文件 (*.*)|*.*";
                if (d.ShowDialog(this) == DialogResult.OK)
                    SetInput(d.FileName);
            }
        }

        /// <summary>
        /// Opens a save dialog whose starting folder is the first existing, writable folder in this
        /// order: the current output's folder (only if it lies under the user profile), the
        /// desktop, Documents, then the temp folder.
        /// </summary>
        private void ChooseOutput()
        {
            using (SaveFileDialog d = new SaveFileDialog())
            {
                d.Title = "选择输出 zip 保存位置";
                d.Filter = "ZIP 压缩包 (*.zip)|*.zip";
                d.OverwritePrompt = true;
                d.RestoreDirectory = true;
                string current = _outBox.Text;
                // When no output is set yet but an input is, the dialog starts from Converter's
                // default output path for that input.
                if (string.IsNullOrEmpty(current) && !string.IsNullOrEmpty(_fileBox.Text))
                    current = Converter.DefaultOutputPath(_fileBox.Text);
                string dir = string.IsNullOrEmpty(current) ? "" : Path.GetDirectoryName(current);
                // SaveFileDialog 初始目录：依次选「当前路径父目录 → 桌面 → 文档 → 临时目录」中存在且可写的。
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // 仅当当前目录位于用户目录下且可写才沿用
                bool sticky = !string.IsNullOrEmpty(dir) && Directory.Exists(dir)
                    && !string.IsNullOrEmpty(profile) && dir.StartsWith(profile, StringComparison.OrdinalIgnoreCase)
                    && Converter.CanWriteDir(dir);
                if (!sticky) dir = desktop;
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir) || !Converter.CanWriteDir(dir))
                    dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir) || !Converter.CanWriteDir(dir))
                    dir = Path.GetTempPath();
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    d.InitialDirectory = dir;
                // Only the file name is set here; the folder comes from InitialDirectory. KRL.zip
                // is used when there is no current path.
                d.FileName = string.IsNullOrEmpty(current) ? "KRL.zip" : Path.GetFileName(current);
                if (d.ShowDialog(this) == DialogResult.OK)
                    _outBox.Text = d.FileName;
            }
        }

        private void SetInput(string file)
        {
            // A missing or empty path is ignored silently. Only a wrong extension produces a
            // warning.
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return;
            // Lowercased, so .WVS and .Asz are accepted too.
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext != ".wvs" && ext != ".asz")
            {
                MessageBox.Show(this, "请选择 .wvs 或 .asz 文件。", "格式不支持", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _fileBox.Text = file;
            // Replaces any output path the user typed, pointing it at Converter's default for the
            // new input.
            _outBox.Text = Converter.DefaultOutputPath(file);
            // Clears the state from the previous run so the open button and the log cannot refer
            // to the old output.
            _openBtn.Enabled = false;
            _bar.Value = 0;
            _logBox.Clear();
            _lastOutput = null;
            _status.Text = ext == ".wvs"
                ? "已选择 WorkVisual 工程数据库（.wvs）"
                : "已选择 ProjectRoot 归档（.asz）";
            _detail.Text = ext == ".wvs"
                ? "将通过 SQL Server Compact 读取 FileObjects"
                : "将直接扫描归档条目";
        }

        // ── 转换 ──

        private void StartConvert()
        {
            // Ignores clicks while a worker is running, on top of the disabled button.
            if (_busy) return;
            string input = _fileBox.Text;
            string output = _outBox.Text;
            // Checks the input again because the file may have been deleted after it was selected.
            if (string.IsNullOrEmpty(input) || !File.Exists(input))
            {
                MessageBox.Show(this, "请先选择 .wvs 或 .asz 文件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (string.IsNullOrEmpty(output))
                output = Converter.DefaultOutputPath(input);

            // 输出目录不可写时改用默认输出路径
            string outDir = Path.GetDirectoryName(Path.GetFullPath(output));
            if (!Converter.CanWriteDir(outDir))
            {
                string fallback = Converter.DefaultOutputPath(input);
                // Swaps to the default path only when it differs from the current one. If it is
                // the same, the path stays as it is.
                if (!string.Equals(fallback, output, StringComparison.OrdinalIgnoreCase))
                {
                    output = fallback;
                    _outBox.Text = output;
                }
            }
            // The overwrite question comes after the fallback, so it is about the path that will
            // actually be written.
            if (File.Exists(output))
            {
                DialogResult r = MessageBox.Show(this, "输出文件已存在，是否覆盖？\r\n" + output,
                    "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r != DialogResult.Yes) return;
            }

            // Every input button is locked before the worker starts. RunWorkerCompleted unlocks
            // them, except the open button, which comes back only on success.
            _busy = true;
            _convertBtn.Enabled = false;
            _chooseBtn.Enabled = false;
            _outBtn.Enabled = false;
            _openBtn.Enabled = false;
            _bar.Style = ProgressBarStyle.Marquee;
            _status.Text = "正在转换…";
            _logBox.Clear();

            System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
            worker.WorkerReportsProgress = true;
            // Runs off the UI thread, so it must not touch controls. Messages go out through
            // ReportProgress, and exceptions are stored as the result rather than left to escape.
            worker.DoWork += delegate(object s, System.ComponentModel.DoWorkEventArgs e)
            {
                try
                {
                    int count = Converter.Convert(input, output, delegate(string msg)
                    {
                        // The percentage is always 0. The bar is in marquee mode, so only the
                        // message carries information.
                        worker.ReportProgress(0, msg);
                    });
                    e.Result = count;
                }
                catch (Exception ex)
                {
                    e.Result = ex;
                }
            };
            // Runs on the UI thread. Anything other than a string message is ignored.
            worker.ProgressChanged += delegate(object s, System.ComponentModel.ProgressChangedEventArgs e)
            {
                string msg = e.UserState as string;
                if (msg != null)
                {
                    _detail.Text = msg;
                    _logBox.AppendText(msg + "\r\n");
                }
            };
            worker.RunWorkerCompleted += delegate(object s, System.ComponentModel.RunWorkerCompletedEventArgs e)
            {
                _busy = false;
                _convertBtn.Enabled = true;
                _chooseBtn.Enabled = true;
                _outBtn.Enabled = true;
                _bar.Style = ProgressBarStyle.Continuous;
                // Result is either the exception caught in DoWork or the boxed int count from
                // Converter.Convert.
                Exception ex = e.Result as Exception;
                if (ex != null)
                {
                    _bar.Value = 0;
                    _status.Text = "转换失败";
                    _detail.Text = ex.Message;
                    MessageBox.Show(this, ex.Message, "转换失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    int count = (int)e.Result;
                    _bar.Value = 100;
                    _status.Text = "完成：已生成 " + count + " 个程序的 zip";
                    // output is the closure's value, so it shows the path after any fallback
                    // rather than the text box.
                    _detail.Text = output;
                    _lastOutput = output;
                    _openBtn.Enabled = true;
                    MessageBox.Show(this, "转换完成，共 " + count + " 个 .src / .dat 文件。\r\n\r\n把 zip 发到微信「文件传输助手」，在小程序里导入即可。",
                        "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            // Starts the work. This method returns at once, and the handlers above carry on from
            // there.
            worker.RunWorkerAsync();
        }

        private void OpenOutput()
        {
            // Does nothing if no conversion has succeeded or the zip has since been removed.
            if (string.IsNullOrEmpty(_lastOutput) || !File.Exists(_lastOutput)) return;
            // 用 SHOpenFolderAndSelectItems 直接在资源管理器中高亮生成的 zip
            if (SelectInExplorer(_lastOutput)) return;
            // 兜底：无法打开资源管理器时，复制目录路径到剪贴板并提示
            string dir = Path.GetDirectoryName(_lastOutput);
            // A path with no folder part leaves nothing to copy, so the method stops here.
            if (string.IsNullOrEmpty(dir)) return;
            // The clipboard can be held by another process. A failure is ignored, and the message
            // still shows the folder.
            try { Clipboard.SetText(dir); } catch { }
            MessageBox.Show(this, "无法自动打开资源管理器，输出目录已复制到剪贴板：\r\n\r\n" + dir,
                "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ── Win32 Shell：在资源管理器中打开并选中文件 ──

        private static bool SelectInExplorer(string path)
        {
            // Converts the path to a shell item ID list. A result of 0 is S_OK, and any other
            // HRESULT or a null list makes the caller use its fallback.
            IntPtr pidl;
            uint psfgaoOut;
            int hr = SHParseDisplayName(path, IntPtr.Zero, out pidl, 0, out psfgaoOut);
            if (hr != 0 || pidl == IntPtr.Zero) return false;
            try
            {
                // With a count of 0 and no child array, the list is taken as the item itself, so
                // Explorer opens its parent folder with the zip selected.
                return SHOpenFolderAndSelectItems(pidl, 0, null, 0) == 0;
            }
            finally
            {
                // The ID list comes from the shell's task allocator, so it is freed here on both
                // the success and failure paths.
                CoTaskMemFree(pidl);
            }
        }

        /// <summary>
        /// Unicode marshalling passes the path as UTF-16, as the wide-string parameter expects.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHParseDisplayName(string pszName, IntPtr pbc,
            out IntPtr ppidl, uint sfgaoIn, out uint psfgaoOut);

        [DllImport("shell32.dll")]
        private static extern int SHOpenFolderAndSelectItems(IntPtr pidlFolder, uint cidl, IntPtr[] apidl, uint dwFlags);

        [DllImport("ole32.dll")]
        private static extern void CoTaskMemFree(IntPtr pv);
    }
}
