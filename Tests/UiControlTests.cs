using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MiriRio;
using Xunit;

namespace Tests
{
    public class UiControlTests
    {
        private static LorvatixTable NewTable(List<int> widths, int rows)
        {
            var headers = widths.Select(w => new LorvatixLabel(null, 0, 0, w, Fonts.Bold, new TranslationObject("H" + w))).ToList();
            return new LorvatixTable(null, 0, 0, TranslationKeys.Empty, Fonts.Bold, Fonts.Regular, rows, headers);
        }

        private static LorvatixTabButton NewTab(string text, bool isEnabled, bool isActive = false)
        {
            return new LorvatixTabButton(null, new LorvatixPanel(), Fonts.ButtonLowRegularSmall, new TranslationObject(text), isEnabled, isActive);
        }

        [Fact]
        public void TableCellIsTheLabelShownInThatColumnAndRow()
        {
            var widths = new List<int> { 30, 150, 175 };
            var table = NewTable(widths, 4);

            // Callers centre a table from this width: 1 pixel between columns.
            Assert.Equal(widths.Sum(w => w + 1) - 1, table.Width);
            Assert.Equal("H150", table[1, 0].Text);

            for (var column = 0; column < widths.Count; column++)
            {
                Assert.Equal(widths.Take(column).Sum(w => w + 1), table[column, 0].Left);
                for (var row = 1; row <= 4; row++)
                {
                    Assert.Same(table, table[column, row].Parent);
                    Assert.Equal(table[column, 0].Left, table[column, row].Left);
                    Assert.Equal(widths[column], table[column, row].Width);
                    Assert.True(table[column, row].Top > table[column, row - 1].Bottom - 1);
                }
            }
            Assert.True(table[2, 4].Bottom <= table.Height);

            table[2, 3].Translation = new TranslationObject("value");
            var lines = table.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            Assert.Equal(6, lines.Length);
            Assert.EndsWith("H30 | H150 | H175", lines[1]);
            Assert.EndsWith(" | value", lines[4]);
        }

        [Fact]
        public void TableResetClearsTheValuesAndKeepsTheHeaders()
        {
            var table = NewTable(new List<int> { 50, 50 }, 2);
            table[0, 1].Translation = new TranslationObject("a");
            table[1, 1].BackColor = LorvatixColors.Red;
            table[0, 2].Translation = new TranslationObject("b");

            // Whatever an empty translation shows, a reset cell shows the same.
            var blank = new LorvatixLabel(null, 0, 0, 50, Fonts.Regular, new TranslationObject()).Text;

            table.ResetRow(1);
            Assert.Equal(blank, table[0, 1].Text);
            Assert.Equal(LorvatixColors.DefaultBackColor, table[1, 1].BackColor);
            Assert.Equal("b", table[0, 2].Text);

            table.Reset();
            Assert.Equal(blank, table[0, 2].Text);
            Assert.Equal("H50", table[0, 0].Text);
        }

        [Fact]
        public void TabControlLaysTabsOutInOrderAndShowsOnlyTheActivePanel()
        {
            var host = new Panel { Size = new Size(301, 200) };
            var start = NewTab("Start", true, true);
            var settings = NewTab("Settings", false);
            var status = NewTab("Status", false);
            var tabControl = new LorvatixTabControl(host, new List<LorvatixTabButton> { start, settings, status });

            Assert.Equal(new[] { start, settings, status }, tabControl.TabButtons);
            Assert.Equal(0, start.Left);
            Assert.Equal(start.Right, settings.Left);
            Assert.Equal(settings.Right, status.Left);
            Assert.Equal(host.ClientSize.Width, status.Right);
            Assert.Equal(new Rectangle(0, start.Height, host.ClientSize.Width, host.ClientSize.Height - start.Height), settings.Panel.Bounds);

            settings.IsEnabled = true;
            settings.IsActive = true;
            Assert.False(start.IsActive);
            Assert.False(start.Panel.Visible);
            Assert.True(settings.Panel.Visible);
            Assert.False(status.Panel.Visible);
        }

        [Fact]
        public void TabControlActivatesTheFirstEnabledTabAndIgnoresClicksOnDisabledTabs()
        {
            var tabControl = new LorvatixTabControl(new Panel { Size = new Size(300, 200) });
            var disabled = NewTab("Disabled", false);
            var first = NewTab("First", true);
            var second = NewTab("Second", true);
            tabControl.AddTabButton(disabled);
            tabControl.AddTabButton(first);
            tabControl.AddTabButton(second);

            Assert.False(disabled.IsActive);
            Assert.True(first.IsActive);
            Assert.False(second.IsActive);

            var onClick = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
            onClick.Invoke(disabled, new object[] { EventArgs.Empty });
            Assert.True(first.IsActive);
            onClick.Invoke(second, new object[] { EventArgs.Empty });
            Assert.True(second.IsActive);
            Assert.False(first.IsActive);

            tabControl.RemoveTabButton(second);
            Assert.Equal(new[] { disabled, first }, tabControl.TabButtons);
            Assert.True(first.IsActive);
            Assert.True(first.Panel.Visible);
        }

        [Fact]
        public void ToolTipIsSetOnlyWhenToolTipsAreShownOrForced()
        {
            var settings = EnvironmentHandler.UserInterfaceSettings;
            var showToolTips = settings.ShowToolTips;
            try
            {
                var toolTip = new CustomToolTip();
                var control = new Label();

                settings.ShowToolTips = false;
                toolTip.SetToolTip(control, "tip", false);
                Assert.Equal("", toolTip.GetToolTip(control));
                toolTip.SetToolTip(control, "tip", true);
                Assert.Equal("tip", toolTip.GetToolTip(control));

                settings.ShowToolTips = true;
                toolTip.SetToolTip(control, "other", false);
                Assert.Equal("other", toolTip.GetToolTip(control));
            }
            finally
            {
                settings.ShowToolTips = showToolTips;
            }
        }

        [Fact]
        public void LibraryBitmapsLoadFromTheResources()
        {
            Assert.IsType<Bitmap>(Bitmaps.Error);
            Assert.IsType<Bitmap>(Bitmaps.CheckboxChecked);
        }
    }
}
