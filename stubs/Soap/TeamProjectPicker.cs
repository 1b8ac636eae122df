// Stand-in for Microsoft.TeamFoundationServer.ExtendedClient (Microsoft.TeamFoundation.Client): the
// dialog that picks a project collection (here a collection file) and, in MultiProject mode, its projects.
using Microsoft.TeamFoundation.Server;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.TeamFoundation.Client
{
    public class TeamProjectPicker
    {
        private readonly TeamProjectPickerMode mode;

        public TeamProjectPicker(TeamProjectPickerMode mode, bool disableCollectionChange)
        {
            // disableCollectionChange is ignored here, unlike the real picker, which uses it to
            // stop the user switching collections.
            this.mode = mode;
        }

        public TfsTeamProjectCollection SelectedTeamProjectCollection { get; private set; }

        public ProjectInfo[] SelectedProjects { get; private set; } = new ProjectInfo[0];

        public DialogResult ShowDialog()
        {
            bool pickProjects = mode != TeamProjectPickerMode.NoProject;
            var form = new Form { Text = "Connect to a Project Collection", Width = 520, Height = pickProjects ? 420 : 150, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen };
            var path = new TextBox { Left = 10, Top = 12, Width = 390 };
            var browse = new Button { Text = "Browse...", Left = 410, Top = 10, Width = 85 };
            var projects = new CheckedListBox { Left = 10, Top = 45, Width = 485, Height = 290, CheckOnClick = true, DisplayMember = "Name", Visible = pickProjects };
            int buttonsTop = pickProjects ? 345 : 50;
            var ok = new Button { Text = "OK", Left = 330, Top = buttonsTop, Width = 80 };
            var cancel = new Button { Text = "Cancel", Left = 415, Top = buttonsTop, Width = 80, DialogResult = DialogResult.Cancel };
            form.Controls.AddRange(new Control[] { path, browse, projects, ok, cancel });
            form.AcceptButton = ok;
            form.CancelButton = cancel;

            TfsTeamProjectCollection collection = null;
            string loadedPath = null;
            Func<bool> load = () =>
            {
                if (loadedPath == path.Text && collection != null)
                {
                    return true;
                }
                try
                {
                    collection = new TfsTeamProjectCollection(new Uri(Path.GetFullPath(path.Text)));
                    loadedPath = path.Text;
                    projects.Items.Clear();
                    projects.Items.AddRange(((ICommonStructureService)collection.GetService(typeof(ICommonStructureService))).ListAllProjects());
                    return true;
                }
                catch (Exception e)
                {
                    collection = null;
                    projects.Items.Clear();
                    MessageBox.Show(form, "The collection file could not be read: " + e.Message, form.Text);
                    return false;
                }
            };
            path.Leave += (sender, e) => { if (path.Text.Length > 0 && pickProjects) load(); };
            browse.Click += (sender, e) =>
            {
                using (var dialog = new OpenFileDialog { Filter = "Collection files (*.json)|*.json|All files (*.*)|*.*" })
                {
                    if (dialog.ShowDialog(form) == DialogResult.OK)
                    {
                        path.Text = dialog.FileName;
                        load();
                    }
                }
            };
            ok.Click += (sender, e) =>
            {
                if (load())
                {
                    SelectedTeamProjectCollection = collection;
                    // In SingleProject mode any number of projects may be checked here, while the
                    // real picker lets the user choose just one.
                    SelectedProjects = pickProjects ? projects.CheckedItems.Cast<ProjectInfo>().ToArray() : new ProjectInfo[0];
                    form.DialogResult = DialogResult.OK;
                }
            };
            using (form)
            {
                return form.ShowDialog();
            }
        }
    }
}
