using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LormeRo.Tests
{
    /// <summary>
    /// Starts the program on an STA thread as Program.Main does, and plays
    /// the user: it closes every dialog the program shows (the About box, the message boxes) and
    /// keeps what each said, clicks the tool strip and reads the list view.
    /// </summary>
    internal sealed class ProgramHarness : IDisposable
    {
        public static readonly string RepoRoot = FindRepoRoot();

        private const BindingFlags PRIVATE = BindingFlags.Instance | BindingFlags.NonPublic;

        private readonly Thread thread;
        private readonly Thread closer;
        private volatile bool closing;
        private readonly HashSet<Form> closed = new HashSet<Form>();
        private readonly BlockingCollection<string> dialogs = new BlockingCollection<string>();

        public MainForm Form { get; private set; }

        public ProgramHarness()
        {
            this.thread = new Thread(() =>
            {
                // Program.Main's normal start. Main itself reads the entry assembly, which only the
                // program's own process has (the self-update test starts that process).
                new UpdateDialog().ShowDialog();
                Application.Run(new MainForm());
            });
            this.thread.SetApartmentState(ApartmentState.STA);
            this.thread.Start();
            this.closer = new Thread(() =>
            {
                while (!this.closing)
                {
                    this.CloseDialogs();
                    Thread.Sleep(100);
                }
            }) { IsBackground = true };
            this.closer.Start();
        }

        /// <summary>What the next dialog said: a message box's text, or the texts of a form's controls.</summary>
        public string NextDialog(int seconds = 60)
        {
            if (!this.dialogs.TryTake(out var text, seconds * 1000))
            {
                throw new TimeoutException("No dialog within " + seconds + " s");
            }
            return text;
        }

        public T Field<T>(string name) => (T)typeof(MainForm).GetField(name, PRIVATE).GetValue(this.Form);

        public void Click(string button)
        {
            var strip = this.Field<ToolStrip>("toolStripMain");
            var item = this.Field<ToolStripItem>(button);
            this.Form.Invoke(new Action(() => typeof(ToolStrip).GetMethod("OnItemClicked", PRIVATE)
                .Invoke(strip, new object[] { new ToolStripItemClickedEventArgs(item) })));
        }

        public T OnUi<T>(Func<T> read) => (T)this.Form.Invoke(read);

        /// <summary>Each row of the list view: its icon, description and result.</summary>
        public List<(int Icon, string Test, string Result)> Rows() => this.OnUi(() =>
            this.Field<ListView>("lvSteps").Items.Cast<ListViewItem>()
                .Select(i => (i.ImageIndex, i.SubItems[1].Text, i.SubItems[2].Text)).ToList());

        private void CloseDialogs()
        {
            try
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (form is MainForm main)
                    {
                        this.Form = main;
                    }
                    else if (!(form is UpdateDialog) && form.IsHandleCreated && this.closed.Add(form))
                    {
                        var text = form.GetType().GetField("msgbox_text", PRIVATE)?.GetValue(form) as string
                                   ?? string.Join(" | ", form.Controls.Cast<Control>().Select(c => c.Text));
                        form.Invoke(new Action(form.Close));
                        this.dialogs.Add(text);
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // The list of open forms changed while it was read: the next tick reads it again.
            }
        }

        public void Dispose()
        {
            this.closing = true;
            this.closer.Join();
            // A close that comes while a dialog's modal loop still unwinds is not taken: ask again.
            while (this.Form.IsHandleCreated)
            {
                this.Form.BeginInvoke(new Action(this.Form.Close));
                this.thread.Join(1000);
            }
            this.thread.Join();
        }

        private static string FindRepoRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }
    }
}
