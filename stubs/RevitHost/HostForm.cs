// Stand-in for the Revit host program's window: ribbon buttons, the model's elements, selection. Not Autodesk code.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitApp = Autodesk.Revit.ApplicationServices.Application;

namespace RevitHost
{
    /// <summary>
    /// Shows the model's elements in a list kept in step with the document selection, builds ribbon
    /// tabs from the panels that add-in applications create in OnStartup plus an Add-Ins tab for
    /// manifest commands, and runs each button's command through ExternalCommandRunner with _busy
    /// set. Raised external events run at idle moments, which Application.Idle and a 200 ms timer
    /// both trigger, and never while _busy is set. After every command or event batch the list is
    /// rebuilt and, when a save path is given, the model is saved. A --press name is matched
    /// case-insensitively at the first idle moment after showing, and ExitCode becomes 0, 1 when
    /// the command returned Failed, or 2 when no button matches.
    /// </summary>
    internal sealed class HostForm : Form
    {
        private readonly Document _doc;
        private readonly UIApplication _uiapp;
        private readonly UIDocument _uidoc;
        private readonly List<AddInEntry> _entries;
        private readonly Options _options;
        private readonly UIControlledApplication _ribbon;
        private readonly List<IExternalApplication> _started = new List<IExternalApplication>();
        /// <summary>What --press can name: button name/text, command entry name/text/class → how to run it.</summary>
        private readonly List<KeyValuePair<string, Action>> _pressable = new List<KeyValuePair<string, Action>>();

        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Top, Height = 128 };
        private readonly ListView _list = new ListView
        {
            Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, FullRowSelect = true,
            MultiSelect = true, HideSelection = false, GridLines = true,
        };
        private readonly ToolTip _tips = new ToolTip { AutoPopDelay = 20000, InitialDelay = 400 };
        private readonly Timer _wake = new Timer { Interval = 200 };
        private bool _refreshing, _busy, _pressPending;
        private Result? _lastResult;

        public int ExitCode { get; private set; }

        public HostForm(RevitApp revit, Document doc, List<AddInEntry> entries, Options options)
        {
            _doc = doc;
            _entries = entries;
            _options = options;
            Text = "RevitHost — " + doc.Title;
            Size = new Size(1000, 680);
            StartPosition = FormStartPosition.CenterScreen;

            var tools = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
            var modelFile = Path.GetFullPath(options.ModelPath);
            tools.Items.Add(new ToolStripButton("Save", null, (s, e) => Save(modelFile)));
            tools.Items.Add(new ToolStripLabel("Model: " + modelFile));
            _list.Columns.Add("Id", 70);
            _list.Columns.Add("Category", 170);
            _list.Columns.Add("Class", 140);
            _list.Columns.Add("Name", 420);
            _list.SelectedIndexChanged += (s, e) => { if (!_refreshing) SelectionFromList(); };
            Controls.Add(_list);
            Controls.Add(_tabs);
            Controls.Add(tools);

            _uidoc = new UIDocument(doc);
            _uiapp = new UIApplication(revit) { ActiveUIDocument = _uidoc, MainWindowHandle = Handle };
            _ribbon = new UIControlledApplication(revit, Handle);

            TaskDialog.Handler = ShowTaskDialog;
            Selection.PickElementsHandler = request => Prompts.PickElements(this, request);
            Selection.PickPointHandler = (d, prompt) => Prompts.PickPoint(this, prompt);

            StartApplications();
            BuildRibbon();
            if (options.Select.Count > 0)
            {
                foreach (var id in options.Select.Where(id => doc.GetElement(id) == null))
                    Console.WriteLine("[Host] --select: no element " + id + " in the model");
                _uidoc.Selection.SetElementIds(options.Select.Where(id => doc.GetElement(id) != null).ToList());
            }
            RefreshList();

            Application.Idle += OnIdle;
            _wake.Tick += OnIdle;   // Idle comes only after a message; the timer makes sure one comes
            _wake.Start();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _pressPending = _options.Press != null;   // pressed at the first idle moment
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _wake.Stop();
            Application.Idle -= OnIdle;
            foreach (var app in _started)
            {
                try { app.OnShutdown(_ribbon); }
                catch (Exception ex) { Console.WriteLine("[Host] OnShutdown of " + app.GetType().FullName + " threw: " + ex.Message); }
            }
            base.OnFormClosed(e);
        }

        // ---- add-ins -------------------------------------------------------------------------

        private void StartApplications()
        {
            foreach (var entry in _entries.Where(en => en.Type == "Application"))
            {
                try
                {
                    var app = (IExternalApplication)Activator.CreateInstance(LoadType(entry.AssemblyPath, entry.FullClassName));
                    var result = app.OnStartup(_ribbon);
                    Console.WriteLine("[Host] " + entry.FullClassName + ".OnStartup: " + result);
                    if (result == Result.Failed) ShowMessage("Add-in start failed", entry.Label + " returned Failed from OnStartup.");
                    else _started.Add(app);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[Host] " + entry.FullClassName + ".OnStartup threw: " + ex);
                    ShowMessage("Add-in start failed", entry.Label + ": " + Describe(ex));
                }
            }
        }

        private static Type LoadType(string assemblyPath, string className)
        {
            var assembly = Assembly.LoadFrom(assemblyPath);
            return assembly.GetType(className, true);
        }

        private void BuildRibbon()
        {
            foreach (var tab in _ribbon.TabNames)
            {
                var page = NewRibbonPage(tab);
                foreach (var panel in _ribbon.GetRibbonPanels(tab))
                {
                    var buttons = new List<Button>();
                    foreach (var data in panel.ItemData)
                    {
                        var button = NewRibbonButton((data as ButtonData)?.Text ?? data.Name, (data as ButtonData)?.LargeImage);
                        _tips.SetToolTip(button, string.IsNullOrEmpty(data.LongDescription) ? data.ToolTip : data.ToolTip + "\n\n" + data.LongDescription);
                        if (data is PushButtonData push)
                        {
                            Action run = () => RunCommand(push.Name, () => LoadType(ResolveAssembly(push.AssemblyName), push.ClassName));
                            button.Click += (s, e) => run();
                            AddPressable(run, push.Name, push.Text);
                        }
                        else button.Enabled = false;   // split buttons and the like are not run by the stand-in
                        buttons.Add(button);
                    }
                    page.Controls.Add(NewGroup(panel.Name, buttons));
                }
            }
            var commands = _entries.Where(en => en.Type == "Command").ToList();
            if (commands.Count > 0)
            {
                var page = NewRibbonPage("Add-Ins");
                var buttons = new List<Button>();
                foreach (var entry in commands)
                {
                    var button = NewRibbonButton(entry.Label, null);
                    Action run = () => RunCommand(entry.Label, () => LoadType(entry.AssemblyPath, entry.FullClassName));
                    button.Click += (s, e) => run();
                    AddPressable(run, entry.Name, entry.Text, entry.FullClassName);
                    buttons.Add(button);
                }
                page.Controls.Add(NewGroup("External Tools", buttons));
            }
        }

        private string ResolveAssembly(string path)
        {
            if (Path.IsPathRooted(path)) return path;
            var manifestFolder = Path.GetDirectoryName(Path.GetFullPath(_options.ManifestPath));
            return Path.GetFullPath(Path.Combine(manifestFolder, path));
        }

        private void AddPressable(Action run, params string[] names)
        {
            foreach (var name in names.Where(n => !string.IsNullOrEmpty(n)))
                _pressable.Add(new KeyValuePair<string, Action>(name.Replace("\r", "").Replace('\n', ' '), run));
        }

        private void PressFromCommandLine()
        {
            var match = _pressable.FirstOrDefault(p => string.Equals(p.Key, _options.Press, StringComparison.OrdinalIgnoreCase));
            if (match.Value == null)
            {
                Console.WriteLine("[Host] --press: no button named '" + _options.Press + "'. Buttons: " + string.Join(" | ", _pressable.Select(p => p.Key).Distinct()));
                ExitCode = 2;
            }
            else
            {
                match.Value();
                ExitCode = _lastResult == Result.Failed ? 1 : 0;
            }
            if (_options.SavePath == null) return;
            // scripted run: let the events the command raised run (and save) before closing
            for (int pass = 0; pass < 10 && ExternalEvent.PendingCount > 0 && !IsDisposed; pass++) OnIdle(this, EventArgs.Empty);
            Close();
        }

        // ---- running commands and events ---------------------------------------------------

        private void RunCommand(string label, Func<Type> commandType)
        {
            IExternalCommand command;
            try { command = (IExternalCommand)Activator.CreateInstance(commandType()); }
            catch (Exception ex)
            {
                _lastResult = Result.Failed;
                Console.WriteLine("[Command] " + label + ": cannot be loaded: " + ex);
                ShowMessage(label, "The command cannot be loaded: " + Describe(ex));
                return;
            }
            var elements = new ElementSet();
            Result result;
            string message;
            Exception error;
            var wasBusy = _busy;
            _busy = true;   // as in Revit, no external event runs while a command does
            try { result = ExternalCommandRunner.Run(command, new ExternalCommandData(_uiapp), elements, out message, out error); }
            finally { _busy = wasBusy; }
            _lastResult = result;
            Console.WriteLine("[Command] " + label + ": " + result + (string.IsNullOrEmpty(message) ? "" : ": " + message));
            if (error != null)
            {
                Console.WriteLine(error.ToString());
                ShowMessage(label + " failed", Describe(error));
            }
            else if (result == Result.Failed)
            {
                var text = string.IsNullOrEmpty(message) ? "The command failed." : message;
                // Unlike Revit, which highlights the elements a command adds to the set when it
                // fails or is cancelled, this window only lists their ids in the message, and only
                // for Failed.
                if (elements.Size > 0) text += "\n\nElements: " + string.Join(", ", elements.Select(e => e.Id));
                ShowMessage(label + " failed", text);
            }
            AfterModelWork();
        }

        private void OnIdle(object sender, EventArgs e)
        {
            if (_busy) return;
            if (_pressPending)
            {
                _pressPending = false;
                PressFromCommandLine();
                return;
            }
            if (ExternalEvent.PendingCount == 0) return;
            _busy = true;
            try
            {
                var ran = ExternalEvent.RaisePending(_uiapp);
                Console.WriteLine("[Host] ran " + ran + " external event(s)");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Host] " + ex);
                ShowMessage("External event failed", Describe(ex.InnerException ?? ex));
            }
            finally
            {
                _busy = false;
            }
            AfterModelWork();
        }

        private void AfterModelWork()
        {
            if (IsDisposed) return;
            RefreshList();
            // With a save path, the model is written after every command and event batch, even a
            // failed or cancelled one, unlike Revit, which saves only when asked.
            if (_options.SavePath != null) Save(_options.SavePath);
        }

        // ---- model, list, selection ------------------------------------------------------

        private void RefreshList()
        {
            _refreshing = true;
            try
            {
                var selected = new HashSet<long>(_uidoc.Selection.GetElementIds().Select(id => id.Value));
                var all = new FilteredElementCollector(_doc).WhereElementIsNotElementType().ToElements()
                    .Concat(new FilteredElementCollector(_doc).WhereElementIsElementType().ToElements())
                    .OrderBy(el => el.Id.Value);
                _list.BeginUpdate();
                _list.Items.Clear();
                foreach (var el in all)
                {
                    var item = new ListViewItem(new[] { el.Id.ToString(), el.Category?.Name ?? "", el.GetType().Name, el.Name }) { Tag = el.Id };
                    item.Selected = selected.Contains(el.Id.Value);
                    _list.Items.Add(item);
                }
                _list.EndUpdate();
            }
            finally
            {
                _refreshing = false;
            }
        }

        private void SelectionFromList() =>
            _uidoc.Selection.SetElementIds(_list.SelectedItems.Cast<ListViewItem>().Select(i => (ElementId)i.Tag).ToList());

        private void Save(string path)
        {
            try
            {
                _doc.Save(path);
                Console.WriteLine("[Host] saved " + path);
            }
            catch (Exception ex)
            {
                ShowMessage("Save failed", Describe(ex));
            }
        }

        // ---- dialogs ------------------------------------------------------------------------

        /// <summary>TaskDialog.Handler: echo to standard output, show a message box, map its answer back.</summary>
        private TaskDialogResult ShowTaskDialog(TaskDialog dialog)
        {
            Console.WriteLine(dialog.ToText());
            Console.Out.Flush();
            var answers = dialog.ButtonResults();
            MessageBoxButtons boxButtons;
            DialogResult[] boxResults;
            // Unlike Revit's task dialog, which labels each common button, this message box offers
            // only OK, Yes, No or Cancel and maps the pressed one back by position; for example
            // Yes and Close show OK and Cancel, and Cancel answers Close.
            if (answers.Length == 1) { boxButtons = MessageBoxButtons.OK; boxResults = new[] { DialogResult.OK }; }
            else if (answers.Length == 2 && answers.Contains(TaskDialogResult.Yes) && answers.Contains(TaskDialogResult.No))
            { boxButtons = MessageBoxButtons.YesNo; boxResults = new[] { DialogResult.Yes, DialogResult.No }; }
            else if (answers.Length == 2) { boxButtons = MessageBoxButtons.OKCancel; boxResults = new[] { DialogResult.OK, DialogResult.Cancel }; }
            else { boxButtons = MessageBoxButtons.YesNoCancel; boxResults = new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel }; }
            var index = Array.IndexOf(answers, dialog.DefaultAnswer());
            var defaultButton = index == 2 ? MessageBoxDefaultButton.Button3 : index == 1 ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1;
            var text = string.Join("\n\n", new[] { dialog.MainInstruction, dialog.MainContent, dialog.ExpandedContent, dialog.FooterText }
                .Where(s => !string.IsNullOrEmpty(s)));
            var pressed = MessageBox.Show(Visible ? this : null, text, dialog.Title ?? "", boxButtons, MessageBoxIcon.None, defaultButton);
            var at = Array.IndexOf(boxResults, pressed);
            var answer = at >= 0 ? answers[at] : answers[answers.Length - 1];
            Console.WriteLine("[TaskDialog] -> " + answer);
            return answer;
        }

        private void ShowMessage(string title, string text)
        {
            Console.WriteLine("[Message] " + title + ": " + text);
            Console.Out.Flush();
            MessageBox.Show(Visible ? this : null, text, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private static string Describe(Exception ex) =>
            ex.GetType().Name + ": " + ex.Message + (ex.InnerException != null ? "\n" + Describe(ex.InnerException) : "");

        // ---- ribbon widgets ---------------------------------------------------------------

        /// <summary>A ribbon tab; returns the row its panels go in.</summary>
        private FlowLayoutPanel NewRibbonPage(string title)
        {
            var page = new TabPage(title);
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
            page.Controls.Add(flow);
            _tabs.TabPages.Add(page);
            return flow;
        }

        private static Button NewRibbonButton(string text, Image image)
        {
            return new Button
            {
                Text = text ?? "",
                Size = new Size(92, 72),
                Margin = new Padding(2),
                Image = image,
                TextImageRelation = image != null ? TextImageRelation.ImageAboveText : TextImageRelation.Overlay,
            };
        }

        private static Control NewGroup(string title, List<Button> buttons)
        {
            var group = new GroupBox { Text = title, Height = 96, Width = Math.Max(110, buttons.Count * 96 + 12), Margin = new Padding(3, 0, 3, 0) };
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            flow.Controls.AddRange(buttons.ToArray());
            group.Controls.Add(flow);
            return group;
        }
    }
}
