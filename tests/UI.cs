using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// Answers the program's modal windows while a test runs: message boxes are recorded and
    /// closed with Answer, other windows go to OnDialog.
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        public readonly List<string> Messages = new List<string>();
        public DialogResult Answer = DialogResult.Yes;
        public Action<Form> OnDialog;
        /// <summary>The file that a file dialog gets.</summary>
        public string FileName;

        private static object Member(object target, string name)
        {
            return typeof(FileDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 200 };
        private readonly HashSet<Form> _seen = new HashSet<Form>();

        public Dialogs()
        {
            _timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (form.GetType().Name == "MessageBoxForm")
                    {
                        Messages.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                        form.DialogResult = Answer;
                    }
                    else if (form.GetType().Name == "DialogForm" && FileName != null && _seen.Add(form))
                    {
                        // Mono's file dialog: the name typed in its box, then its Open/Save button
                        object dialog = form.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                        ((ComboBox)Member(dialog, "fileNameComboBox")).Text = FileName;
                        ((Button)Member(dialog, "openSaveButton")).PerformClick();
                    }
                    else if (form.Modal && OnDialog != null && _seen.Add(form))
                    {
                        // outside the timer's tick, so that a message box the answer opens is answered too
                        Action<Form> answer = OnDialog;
                        form.BeginInvoke(new MethodInvoker(() => answer(form)));
                    }
                }
            };
            _timer.Start();
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }

    /// <summary>Helpers to drive the program's windows from a test, as a user would.</summary>
    public static class UI
    {
        /// <summary>Pumps the window messages until the condition holds or the time is over.</summary>
        public static bool Pump(Func<bool> condition, int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            Control[] found = parent.Controls.Find(name, true);
            return found.Length > 0 ? (T)found[0] : null;
        }

        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>A menu item by the texts the user sees, from the main menu down.</summary>
        public static ToolStripMenuItem Menu(Form form, params string[] path)
        {
            ToolStripItemCollection items = form.MainMenuStrip.Items;
            ToolStripMenuItem item = null;
            foreach (string text in path)
            {
                item = null;
                foreach (ToolStripItem i in items)
                    if (i.Text == text)
                        item = (ToolStripMenuItem)i;
                items = item.DropDownItems;
            }
            return item;
        }

        public static void Click(ToolStripItem item)
        {
            item.PerformClick();
            Application.DoEvents();
        }
    }
}
