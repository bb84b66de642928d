// Stand-in for the Revit host: the small windows that answer PickObject(s) and PickPoint. Not Autodesk code.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace RevitHost
{
    internal static class Prompts
    {
        /// <summary>Lists the elements the pick allows; returns the chosen ids, or null for Cancel.</summary>
        public static IList<ElementId> PickElements(IWin32Window owner, PickRequest request)
        {
            // In Revit the user clicks elements in a view and a cancelled pick ends in
            // OperationCanceledException; here the allowed candidates are listed in a dialog and
            // Cancel gives null.
            Console.WriteLine("[Pick] " + (request.Multiple ? "elements: " : "element: ") + request.Prompt);
            using (var form = NewPrompt(request.Multiple ? "Pick elements" : "Pick an element", request.Prompt, out var ok, out var body))
            {
                var list = new ListBox
                {
                    Dock = DockStyle.Fill,
                    SelectionMode = request.Multiple ? SelectionMode.MultiExtended : SelectionMode.One,
                    IntegralHeight = false,
                };
                foreach (var e in request.Candidates) list.Items.Add(new Candidate(e));
                body.Controls.Add(list);
                form.ClientSize = new Size(460, 360);
                list.DoubleClick += (s, a) => { if (!request.Multiple && list.SelectedItem != null) form.DialogResult = DialogResult.OK; };
                if (form.ShowDialog(owner) != DialogResult.OK) { Console.WriteLine("[Pick] cancelled"); return null; }
                var ids = list.SelectedItems.Cast<Candidate>().Select(c => c.Element.Id).ToList();
                Console.WriteLine("[Pick] -> " + string.Join(",", ids));
                return ids;
            }
        }

        /// <summary>Asks for "x, y, z" in feet; returns the point, or null for Cancel.</summary>
        public static XYZ PickPoint(IWin32Window owner, string prompt)
        {
            Console.WriteLine("[Pick] point: " + prompt);
            // Revit takes the point from a click on the active work plane, while this stub asks
            // for the coordinates as typed text.
            using (var form = NewPrompt("Pick a point", prompt + "  (x, y, z in feet)", out var ok, out var body))
            {
                var box = new TextBox { Text = "0, 0, 0", Dock = DockStyle.Top };
                body.Controls.Add(box);
                form.ClientSize = new Size(420, 130);
                XYZ point = null;
                ok.Click += (s, a) =>
                {
                    point = ParsePoint(box.Text);
                    if (point == null)
                    {
                        MessageBox.Show(form, "Type three numbers: x, y, z.", "Pick a point");
                        form.DialogResult = DialogResult.None;
                    }
                };
                if (form.ShowDialog(owner) != DialogResult.OK) { Console.WriteLine("[Pick] cancelled"); return null; }
                Console.WriteLine("[Pick] -> " + point);
                return point;
            }
        }

        private static XYZ ParsePoint(string text)
        {
            var parts = text.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3) return null;
            var v = new double[3];
            for (int i = 0; i < 3; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return null;
            return new XYZ(v[0], v[1], v[2]);
        }

        private static Form NewPrompt(string title, string prompt, out Button ok, out Panel body)
        {
            var form = new Form
            {
                Text = title,
                FormBorderStyle = FormBorderStyle.SizableToolWindow,
                StartPosition = FormStartPosition.CenterParent,
                ShowInTaskbar = false,
                MinimizeBox = false,
                MaximizeBox = false,
            };
            ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 80 };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 80 };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            var label = new Label { Text = prompt, Dock = DockStyle.Top, Height = 36, Padding = new Padding(8, 8, 8, 0) };
            form.Controls.Add(body);
            form.Controls.Add(buttons);
            form.Controls.Add(label);
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            return form;
        }

        private sealed class Candidate
        {
            public readonly Element Element;
            public Candidate(Element e) { Element = e; }
            public override string ToString() => Element.Id + "   " + (Element.Category?.Name ?? Element.GetType().Name) + "   " + Element.Name;
        }
    }
}
