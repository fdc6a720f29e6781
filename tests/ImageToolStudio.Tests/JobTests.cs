/*
 * Tests of behaviour that needs no device: the self-check driven through the main form,
 * translation coverage of T calls in the source, the command catalog and the bytes it builds, and
 * saved command plans and camera parameters. SelfCheck is shared with the device tests and runs a
 * whole form message loop. The assembly attribute below turns off parallel runs across all
 * collections, so these tests never overlap the device tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImageToolStudio.Tests
{
    public class JobTests
    {
        internal static string SelfCheck(bool hardware)
        {
            // Deleting an old result first means the returned text can only come from this run.
            string result = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "verification", hardware ? "device-result.txt" : "offline-result.txt");
            if (File.Exists(result)) File.Delete(result);
            using (MainForm form = new MainForm())
            {
                form.StartVerification(hardware);
                // Run returns only when the form closes, so verification has to close the form by
                // itself.
                Application.Run(form);
            }
            return File.ReadAllText(result);
        }

        [Fact]
        public void SelfCheckClosesByItselfAndWritesTheOfflineResult()
        {
            Assert.Contains("Hardware=False", SelfCheck(false));
        }

        [Fact]
        public void EveryTextThatReachesUiTHasATranslation()
        {
            // Starts in the output folder and walks up until it finds the folder whose src holds
            // the project file.
            string src = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(src, "src", "ImageToolStudio.csproj"))) src = Path.GetDirectoryName(src.TrimEnd('/', '\\'));
            List<string> missing = new List<string>();
            // Collects every T("...") string literal, allowing escaped characters, and unescapes
            // it before lookup, so a \r\n in source is checked as the real control characters.
            foreach (string file in Directory.GetFiles(Path.Combine(src, "src"), "*.cs", SearchOption.AllDirectories))
                foreach (Match match in Regex.Matches(File.ReadAllText(file), "\\bT\\(\"((?:[^\"\\\\]|\\\\.)*)\""))
                    if (!Ui.HasTranslation(Regex.Unescape(match.Groups[1].Value))) missing.Add(match.Groups[1].Value);
            Assert.Empty(missing);
            Assert.True(Ui.HasTranslation(AboutForm.CompanyChinese));
            // Translation keeps surrounding whitespace and CR LF; in the second sample the
            // full-width colon becomes ": ".
            Assert.Equal(" available", Ui.T(" 条可选"));
            Assert.Equal("\r\nHEX: ", Ui.T("\r\nHEX："));
        }

        [Fact]
        public void CatalogHasEnglishNamesAndBuildsTheBytesSent()
        {
            DeviceCommand version = DeviceCommands.Find("QUREFIRM");
            Assert.Equal("Query firmware version", version.Name);
            // No command name may contain a character from the CJK range U+4E00 to U+9FFF.
            Assert.All(DeviceCommands.All, c => Assert.DoesNotMatch("[\u4e00-\u9fff]", c.Name));
            // Raw is the command bytes alone; the framed form is EF DF, type 03 00, length 08 00,
            // the 16-bit byte sum 0x026B (81+85+82+69+70+73+82+77=619) stored low byte first, the
            // same eight bytes, then FC FA.
            Assert.Equal("51 55 52 45 46 49 52 4D", Protocol.Hex(CommandStep.From(version, "Raw").Build()));
            Assert.Equal("EF DF 03 00 08 00 6B 02 51 55 52 45 46 49 52 4D FC FA", Protocol.Hex(CommandStep.From(version, "ImageTool").Build()));
        }

        [Fact]
        public void CombinedCodeJoinsCatalogStepsAndRefusesCustomOnes()
        {
            CommandStep[] steps = { CommandStep.From(DeviceCommands.Find("QUREFIRM"), "Raw"), CommandStep.From(DeviceCommands.Find("DADIGIT1"), "Raw") };
            Assert.Equal("%#*0002010908QUREFIRM,010008DADIGIT1*#%", DeviceCommands.Combination(steps));
            CommandStep custom = new CommandStep { Name = "Custom", Code = "QUREFIRM", Data = "QUREFIRM", Ending = "CR" };
            // A step that was not built from the catalog makes Combination throw.
            Assert.Throws<InvalidOperationException>(() => DeviceCommands.Combination(new[] { custom }));
        }

        [Fact]
        public void SettingsPlanIsSavedAndImportedThroughThePanel()
        {
            string path = Path.GetTempFileName();
            using (SettingsPanel panel = new SettingsPanel())
            {
                panel.AddStep(CommandStep.From(DeviceCommands.Find("QUREFIRM"), "ImageTool"));
                panel.AddStep(new CommandStep { Name = "Beep", Format = "HEX", Data = "01 02", Ending = "CRLF" });
                panel.GetPlan().Save(path);
            }
            using (SettingsPanel panel = new SettingsPanel())
            {
                panel.SetPlan(CommandPlan.Load(path));
                Assert.Equal(2, panel.StepCount);
                CommandPlan plan = panel.GetPlan();
                Assert.Equal(CommandStep.From(DeviceCommands.Find("QUREFIRM"), "ImageTool").Build(), plan.Steps[0].Build());
                // A HEX step with a CRLF ending builds its bytes followed by 13, 10.
                Assert.Equal(new byte[] { 1, 2, 13, 10 }, plan.Steps[1].Build());
            }
            // A plan file with a version and a delay but no steps must be refused on load.
            File.WriteAllText(path, "<DeviceCommandPlan><Version>1</Version><DelayMilliseconds>10</DelayMilliseconds></DeviceCommandPlan>");
            Assert.Throws<InvalidDataException>(() => CommandPlan.Load(path));
        }

        [Fact]
        public void CameraParametersRoundTripIntoTheSaveCodeAndRefuseOutOfRange()
        {
            string path = Path.GetTempFileName();
            new CameraParameters { MinExposure = 5, MaxExposure = 600, Gain = 4, LedCurrent = 200, TargetBrightness = 100 }.Save(path);
            Assert.Equal("%#*00USR200;@;4;5;600;100*#%", CameraParameters.Load(path).SaveCode());
            // Gain 15 is saved without complaint, but loading it is refused with
            // ArgumentException.
            new CameraParameters { Gain = 15 }.Save(path);
            Assert.Throws<ArgumentException>(() => CameraParameters.Load(path));
        }
    }
}
