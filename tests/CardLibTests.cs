/*
 * Runs xUnit theories against CardLib.GetIDm, setting FELICA_IDM and FELICA_FAIL through libc
 * before each call so the reader behaves as each case needs. One theory checks the returned card
 * identifier, the other the code returned when a named function fails.
 */
namespace ReadFeliCa.Tests
{

    public class CardLibTests
    {
        // .NET on Linux keeps Environment.SetEnvironmentVariable to itself, so the stand-in's
        // variables are set through libc.
        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int unsetenv(string name);

        /// <summary>
        /// A null argument removes the variable instead of setting it, so a value left by an
        /// earlier case does not carry over.
        /// </summary>
        private static void SetReader(string idm, string fail)
        {
            if (idm == null) { unsetenv("FELICA_IDM"); } else { setenv("FELICA_IDM", idm, 1); }
            if (fail == null) { unsetenv("FELICA_FAIL"); } else { setenv("FELICA_FAIL", fail, 1); }
        }

        /// <summary>
        /// Expects lowercase hex back in uppercase, and "0" when FELICA_IDM is unset.
        /// </summary>
        [Xunit.Theory]
        [Xunit.InlineData("0123456789abcdef", "0123456789ABCDEF")]
        [Xunit.InlineData(null, "0")]
        public void GetIDmReadsTheCardOnTheReader(string idm, string expected)
        {
            SetReader(idm, null);
            Xunit.Assert.Equal(expected, new CardLib().GetIDm());
        }

        /// <summary>
        /// Each function named in FELICA_FAIL expects its own code, -9001 through -9004, even with
        /// an IDm set.
        /// </summary>
        [Xunit.Theory]
        [Xunit.InlineData("initialize_library", "-9001")]
        [Xunit.InlineData("open_reader_writer_auto", "-9002")]
        [Xunit.InlineData("close_reader_writer", "-9003")]
        [Xunit.InlineData("dispose_library", "-9004")]
        public void GetIDmReportsAFailingFunction(string fail, string expected)
        {
            SetReader("0123456789ABCDEF", fail);
            Xunit.Assert.Equal(expected, new CardLib().GetIDm());
        }
    }
}
