/*
 * Checks three things: the default Settings folders, that Cancel in OptionsForm leaves the
 * settings untouched, and how FileFolderSelectDialog moves between folders. Each test gets a fresh
 * temporary folder, which is deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;
using static MiteVia.Tests.MiteViaTestKit;

namespace MiteVia.Tests
{
    /// <summary>
    /// Settings, the options dialog and the folder dialog: job 12 (options saved to
    /// settings.config) and the paths that reach SQLite raw.
    /// </summary>
    [Collection("MiteVia UI")]
    public class MiteViaOptionsTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "mitevia-ui-" + Guid.NewGuid().ToString("N"));

        public MiteViaOptionsTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void DefaultFoldersArePlainPathsBesideTheProgram()
        {
            // A config file that does not exist yields the default settings.
            Settings settings = Settings.LoadSettings(Path.Combine(dir, "missing.config"));
            // Beside MiteVia.exe (the runner may load a shadow copy from elsewhere).
            string programDir = Path.GetDirectoryName(settings.MapDirectory);
            // The program folder is taken from the default map folder's parent; if MiteVia.exe is
            // missing there, the failure message names that folder.
            Assert.True(File.Exists(Path.Combine(programDir, "MiteVia.exe")), programDir);
            Assert.Equal(Path.Combine(programDir, "Maps"), settings.MapDirectory);
            Assert.Equal(Path.Combine(programDir, "Logs"), settings.LogDirectory);
        }

        [Fact]
        public void OptionsCancelLeavesTheSettings()
        {
            Settings settings = Settings.LoadSettings(Path.Combine(dir, "missing.config"));
            settings.PreventStandby = true;
            List<string> changed = new List<string>();
            // Any property change at all would be recorded, so an empty list shows that Cancel set
            // nothing.
            settings.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            using (OptionsForm form = new OptionsForm(settings))
            {
                F<ComboBox>(form, "comboBoxUnits").SelectedIndex = 1;
                F<CheckBox>(form, "checkBoxPreventStandby").Checked = false;
                F<Button>(form, "buttonLogDirectory").Text = dir;
                F<MenuItem>(form, "menuItemCancel").PerformClick();
            }
            // Metric, as loaded, is expected because the combo box change to index 1 must not have
            // been applied.
            Assert.Equal(Units.Metric, settings.DisplayUnits);
            Assert.Empty(changed);
        }

        [Fact]
        public void FolderDialogBuildsPathsWithTheSystemSeparator()
        {
            string sub = Path.Combine(dir, "Maps");
            Directory.CreateDirectory(sub);
            string root = Path.DirectorySeparatorChar.ToString();

            using (FileFolderSelectDialog dialog = new FileFolderSelectDialog(dir))
            {
                // listBo is the dialog's list field, read under that name.
                ListBox list = F<ListBox>(dialog, "listBo");
                Assert.Equal(dir, dialog.SelectedFullPath);
                // The last entry is the subfolder; Trim drops any spaces around the entry's text.
                Assert.Equal("Maps", ((string)list.Items[list.Items.Count - 1]).Trim());

                // A subfolder goes one level down, a path entry back up to its level.
                list.SelectedIndex = list.Items.Count - 1;
                Assert.Equal(sub, dialog.SelectedFullPath);
                // Entry 0 is the root and entry 1 the first folder below it. With dir under /tmp,
                // for example, dir.Split gives "tmp" at index 1, so the path is /tmp.
                list.SelectedIndex = 1;
                Assert.Equal(root + dir.Split(Path.DirectorySeparatorChar)[1], dialog.SelectedFullPath);
                list.SelectedIndex = 0;
                Assert.Equal(root, dialog.SelectedFullPath);
            }

            using (FileFolderSelectDialog dialog = new FileFolderSelectDialog(Path.Combine(dir, "none")))
            {
                // A start folder that does not exist leaves the dialog at the root.
                Assert.Equal(root, dialog.SelectedFullPath);
            }
        }
    }
}
