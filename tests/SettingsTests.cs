/*
 * Covers Settings validation, saving with a backup, and loading with defaults or a warning. It
 * also covers the MinuteInput control's range and stepping, and L10n language switching. Every
 * test runs in the per-test data folder set up by RiseTest.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Rise;
using Xunit;

namespace Rise.Tests
{
    public class SettingsTests : RiseTest
    {
        [Fact]
        public void ValidateKeepsEachMinuteWithinItsRangeAndNormalizesLanguage()
        {
            // 180, 60 and 60 pass validation, while the unsupported "fr" is replaced by the
            // default language.
            var settings = new Settings { WorkMinutes = 180, BreakMinutes = 60, IdleMinutes = 60, Language = "fr" };
            settings.Validate();
            Assert.Equal(L10n.DefaultLanguage, settings.Language);
            // Each case pushes one value one step past its range: 181, 61, or 0.
            foreach (Action<Settings> spoil in new Action<Settings>[] { s => s.WorkMinutes = 181, s => s.BreakMinutes = 61, s => s.IdleMinutes = 0 })
            {
                var bad = new Settings();
                spoil(bad);
                // Save throws before writing anything, so no settings file exists afterwards.
                Assert.Throws<InvalidDataException>(() => bad.Save());
            }
            Assert.False(File.Exists(Data("settings.json")));
        }

        [Fact]
        public void SaveKeepsPreviousFileAsBackupAndLoadReadsItBack()
        {
            new Settings { WorkMinutes = 30, WidgetX = 7 }.Save();
            // WidgetX is left unset in this save, so it loads back as null rather than the earlier
            // 7.
            new Settings { WorkMinutes = 45, Sound = true, Language = "en" }.Save();
            Settings loaded = Settings.Load();
            Assert.Equal(new object[] { 45, true, null, "en" }, new object[] { loaded.WorkMinutes, loaded.Sound, loaded.WidgetX, loaded.Language });
            // The first file's content survives in the .bak file as compact JSON.
            Assert.Contains("\"WorkMinutes\":30", File.ReadAllText(Data("settings.json.bak")));
            Assert.Null(Settings.LoadWarning);
        }

        [Fact]
        public void MissingMembersTakeDefaultsAndUnreadableFileWarns()
        {
            Directory.CreateDirectory(AppIdentity.DataFolder);
            // Only three members are present, and the rest must load with their defaults.
            File.WriteAllText(Data("settings.json"), "{\"WorkMinutes\":10,\"BreakMinutes\":2,\"IdleMinutes\":3}");
            Settings partial = Settings.Load();
            Assert.Equal(new object[] { 10, true, true, L10n.DefaultLanguage }, new object[] { partial.WorkMinutes, partial.WidgetEnabled, partial.AutoDetectAway, partial.Language });
            File.WriteAllText(Data("settings.json"), "not json");
            // An unreadable file yields default settings, with WorkMinutes 25, and sets a warning
            // that starts with the loadError text.
            Assert.Equal(25, Settings.Load().WorkMinutes);
            Assert.StartsWith(L10n.T("loadError"), Settings.LoadWarning);
        }

        [Fact]
        public void MinuteInputAcceptsOnlyItsRangeAndStepsWithinIt()
        {
            var input = new MinuteInput(59, 60, "rest");
            using (var form = new Form())
            {
                form.Controls.Add(input);
                form.Show();
                var editor = Field<TextBox>(input, "editor");
                var plus = (Button)input.Controls[2];
                // Starting at 59, the first click reaches 60 and the second is held at the
                // maximum.
                plus.PerformClick();
                plus.PerformClick();
                Assert.Equal(60, input.Value);
                Call(editor, "OnKeyDown", new KeyEventArgs(Keys.Down));
                Assert.Equal(59, input.Value);
                editor.Text = "1";
                ((Button)input.Controls[1]).PerformClick();
                Assert.Equal(1, input.Value);
                editor.Text = "abc";
                // The unreadable text is stepped from the last good value, 1, to 2.
                Call(editor, "OnKeyDown", new KeyEventArgs(Keys.Up));
                Assert.Equal(2, input.Value);
                int value;
                // Empty text, zero, values above 60 and decimals are all rejected.
                foreach (string text in new[] { "", "0", "61", "1.5" })
                {
                    editor.Text = text;
                    Assert.False(input.TryGetValue(out value));
                }
                // The message prefixes the "rest" label text to the range error.
                Assert.Equal("Break time: Enter a whole number from 1 to 60.", Assert.Throws<FormatException>(() => input.Value).Message);
            }
        }

        [Fact]
        public void LanguageSwitchRetextsBoundControlsAndMenus()
        {
            var label = new Label();
            L10n.Bind(label, "save");
            var menu = new ContextMenuStrip();
            menu.Items.Add(L10n.Item("exit", null));
            L10n.Language = "zh";
            L10n.Apply(label);
            L10n.ApplyMenu(menu.Items);
            Assert.Equal("保存设置", label.Text);
            Assert.Equal("退出", menu.Items[0].Text);
            L10n.Language = "fr";
            // Setting an unsupported language leaves the previous language, Chinese, in effect.
            Assert.Equal("退出", L10n.T("exit"));
            L10n.Language = "en";
            // F fills the maximum into the localized template.
            Assert.Equal("Enter a whole number from 1 to 60.", L10n.F("invalidDuration", 60));
        }
    }
}
