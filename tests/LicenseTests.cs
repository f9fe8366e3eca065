/*
 * Drives LicenseKey and SOLNOTECDebugSwitch through flag files in the folders named by
 * SOLNOTECLicensePaths. The constructor creates the folders and deletes the development and force
 * flags, so each test starts on a non-development system with no force flag. Tests then write or
 * delete flag files and poll with Wait.Until for the licence or debug state to follow, counting
 * callbacks to check that each change fires once.
 */
using System.IO;
using System.Threading;
using System.Reflection;
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>The licence and the debug switch, driven by the flag files under the SOLNOTEC folder.</summary>
    public class LicenseTests
    {
        /// <summary>
        /// The assembly holding LicenseKey is the driver under test, and its name selects the
        /// per-driver flag files.
        /// </summary>
        static readonly Assembly driver = typeof(LicenseKey).Assembly;
        static readonly string dll = driver.GetName().Name;
        static readonly string development = Path.Combine(SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment);
        /// <summary>
        /// The force flag is a file named after the driver inside the cForce folder.
        /// </summary>
        static readonly string force = Path.Combine(SOLNOTECLicensePaths.cForce, dll);

        public LicenseTests()
        {
            SOLNOTECLicenseFiles.ensureDirs();
            File.Delete(development);
            File.Delete(force);
        }

        [Fact]
        public void WithoutALicencePromptTheDriverRunsFreeAndStaysLicensed()
        {
            using (LicenseKey key = new LicenseKey(driver, 1))
            {
                // A false first argument means no licence prompt, so the driver runs free.
                key.applyKey(false, false, string.Empty);
                // Gives the key time to write its free-run file before the check below.
                Thread.Sleep(1500);
                Assert.True(key.isLicensed);
                Assert.True(key.noLicense);
                // The free-run file name is built from the driver name, an empty string and the
                // driver version.
                Assert.True(File.Exists(Path.Combine(SOLNOTECLicensePaths.cFree, SOLNOTECLicenseFiles.freeName(dll, string.Empty, SOLNOTECLicenseFiles.driverVersion(driver)))));
            }
        }

        [Fact]
        public void WithAPromptAndNoKeyTheGracePeriodEndsTheLicence()
        {
            int fired = 0;
            // The 1 passed here lets the grace period run out inside the 5 s wait below.
            using (LicenseKey key = new LicenseKey(driver, 1))
            {
                key.onLicensed = () => fired++;
                key.applyKey(true, false, string.Empty);
                Assert.True(key.isLicensed);
                // Polls up to 5 s for the licence to drop and for onLicensed to fire.
                Assert.True(Wait.Until(() => !key.isLicensed && fired > 0, 5));
                Assert.Equal(1, fired);
            }
        }

        [Fact]
        public void TheForceFlagOnADevelopmentSystemUnlicensesTheDriver()
        {
            int fired = 0;
            // 3600 keeps the grace period from ending during the test, so only the flags can take
            // the licence away.
            using (LicenseKey key = new LicenseKey(driver, 3600))
            {
                key.onLicensed = () => fired++;
                key.applyKey(true, false, string.Empty);
                Assert.True(key.isLicensed);
                File.WriteAllText(force, string.Empty);
                Thread.Sleep(300);
                Assert.True(key.isLicensed);        // the force flag counts only on a development system
                File.WriteAllText(development, string.Empty);
                // With both flags present the licence drops and onLicensed fires once.
                Assert.True(Wait.Until(() => !key.isLicensed && fired > 0));
                Assert.Equal(1, fired);
            }
            // Removed again so the next test does not start on a development system.
            File.Delete(development);
            File.Delete(force);
        }

        [Fact]
        public void TheDebugFlagFileSwitchesTheModuleConsole()
        {
            string flag = Path.Combine(SOLNOTECLicensePaths.cDebug, dll);
            // Deleted first so the switch starts off.
            File.Delete(flag);
            using (SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(driver, "Tailwind", false))
            {
                System.Collections.Generic.List<bool> changes = new System.Collections.Generic.List<bool>();
                debug.onChanged = on => { lock (changes) changes.Add(on); };
                debug.Start();
                Assert.False(debug.isOn);
                File.WriteAllText(flag, string.Empty);
                Assert.True(Wait.Until(() => debug.isOn));
                File.Delete(flag);
                Assert.True(Wait.Until(() => !debug.isOn));
                // A file named global turns debug on just as the per-driver file does.
                File.WriteAllText(Path.Combine(SOLNOTECLicensePaths.cDebug, "global"), string.Empty);
                Assert.True(Wait.Until(() => debug.isOn));
                File.Delete(Path.Combine(SOLNOTECLicensePaths.cDebug, "global"));
                Assert.True(Wait.Until(() => !debug.isOn));
                // Each of the four flips is reported once, in order.
                lock (changes) Assert.Equal(new[] { true, false, true, false }, changes);
            }
        }
    }
}
