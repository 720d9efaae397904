/*
 * Checks that license acceptance is tied to the hash of the embedded text. With no file, it reads
 * as not accepted. MarkAccepted turns it on, and replacing the stored hash with another
 * 64-character value turns it off again. Any existing file is saved and restored.
 */
using System.IO;
using OnlineScanner.Core;
using Xunit;

namespace OnlineScanner.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void AcceptanceHoldsOnlyForTheEmbeddedText()
        {
            string file = AppPaths.LicenseFile;
            string saved = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                if (saved != null) File.Delete(file);
                Assert.False(LicenseStore.IsAccepted());

                LicenseStore.MarkAccepted();
                Assert.True(LicenseStore.IsAccepted());

                // Zgoda na inny tekst licencji nie obowiązuje.
                File.WriteAllText(file, File.ReadAllText(file).Replace(LicenseStore.TextSha256, new string('0', 64)));
                Assert.False(LicenseStore.IsAccepted());
            }
            finally
            {
                if (saved != null) File.WriteAllText(file, saved);
                else File.Delete(file);
            }
        }
    }
}
