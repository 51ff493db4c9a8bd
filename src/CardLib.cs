/*
 * Reads the 8-byte ID of one contactless card through a native reader library and returns it as
 * text. GetIDm pins three byte buffers, opens the library and reader with Reader_Open, polls
 * through the native call, and then frees the pins. It then formats the ID bytes with IDmString
 * and closes the reader with Reader_Close. Errors come back as negative numbers in string form:
 * -9001 or -9002 from opening and -9003 or -9004 from closing.
 */
namespace ReadFeliCa
{

    public class CardLib
    {
        public const string ClassId = "{CCCDC5BC-F84D-4E8C-BB45-5220E54D0B20}";
        public const string InterfaceId = "{2C003AED-09E5-4EDE-843A-E46BD2AB8A21}";
        public const string EventsId = "{D5E21B28-3D0D-428B-BCAB-4C3AFF523E83}";

        [System.Runtime.InteropServices.DllImport("felica_for_vb.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern byte initialize_library();

        [System.Runtime.InteropServices.DllImport("felica_for_vb.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern byte dispose_library();

        [System.Runtime.InteropServices.DllImport("felica_for_vb.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern byte open_reader_writer_auto();

        [System.Runtime.InteropServices.DllImport("felica_for_vb.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern byte close_reader_writer();

        /// <summary>
        /// Matches the native polling parameter: a pointer to a pinned 2-byte system code buffer
        /// plus a time slot number.
        /// </summary>
        private struct SystemCodes
        {
            public System.IntPtr SystemCode;
            public byte TimeSlot;
        }

        [System.Runtime.InteropServices.DllImport("felica_for_vb.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern byte polling_and_get_card_information(ref SystemCodes polling, ref byte numberOfCards, ref CardInformation cardInformation);

        /// <summary>
        /// Holds pointers to two pinned 8-byte buffers that the native polling call writes into, so
        /// both must stay pinned until that call returns.
        /// </summary>
        private struct CardInformation
        {
            public System.IntPtr Idm;
            public System.IntPtr Pmm;
        }

        /// <summary>
        /// Returns 0 on success. When the reader fails to open, the library is disposed before
        /// returning -9002, so a failed open does not leave the library initialized.
        /// </summary>
        private int Reader_Open()
        {
            int functionReturnValue;
            if (initialize_library() == 0) {
                functionReturnValue = -9001;
            }
            else if (open_reader_writer_auto() == 0) {
                dispose_library();
                functionReturnValue = -9002;
            }
            else {
                functionReturnValue = 0;
            }
            return functionReturnValue;
        }

        /// <summary>
        /// If closing the reader fails, dispose is still attempted, but its result is ignored and
        /// -9003 is returned. -9004 means the close succeeded and only the dispose failed.
        /// </summary>
        private int Reader_Close()
        {
            int functionReturnValue;
            if (close_reader_writer() == 0) {
                dispose_library();
                functionReturnValue = -9003;
            }
            else if (dispose_library() == 0) {
                functionReturnValue = -9004;
            }
            else {
                functionReturnValue = 0;
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Appends bytes 0 to 7 as two-digit uppercase hex, for example 0x01, 0x2E becomes "012E".
        /// The result starts as null, which concatenates as empty. An array shorter than 8 throws.
        /// </summary>
        private string IDmString(byte[] CardIdm)
        {
            string functionReturnValue = null;
            int i = 0;
            do {
                functionReturnValue = functionReturnValue + Microsoft.VisualBasic.Conversion.Hex(CardIdm[i]).PadLeft(2, '0');
                i = i + 1;
            } while (i <= 7);
            return functionReturnValue;
        }

        public string GetIDm()
        {
            string functionReturnValue;
            byte[] CardIdm = new byte[8];
            byte[] CardPmm = new byte[8];

            SystemCodes PollingParameter;
            byte[] SystemCode = new byte[2];
            byte Num = default(byte);
            // Pinned so that its address can be handed to native code. Each handle is freed on
            // both the early-return path and the normal path.
            System.Runtime.InteropServices.GCHandle Pin_SystemCode = System.Runtime.InteropServices.GCHandle.Alloc(SystemCode, System.Runtime.InteropServices.GCHandleType.Pinned);

            CardInformation RetInformation;
            System.Runtime.InteropServices.GCHandle Pin_CardIdm = System.Runtime.InteropServices.GCHandle.Alloc(CardIdm, System.Runtime.InteropServices.GCHandleType.Pinned);
            System.Runtime.InteropServices.GCHandle Pin_CardPmm = System.Runtime.InteropServices.GCHandle.Alloc(CardPmm, System.Runtime.InteropServices.GCHandleType.Pinned);

            //ライブラリオープン
            int ret = Reader_Open();
            if (ret < 0) {
                Pin_CardIdm.Free();
                Pin_CardPmm.Free();
                Pin_SystemCode.Free();
                functionReturnValue = ret.ToString();
                return functionReturnValue;
            }

            //pollingパラメータセット
            //pollingパラメータ
            //システムコード：ワイルドカード（0xFFFF）
            //タイムスロット：タイムスロット0（0）
            //ポーリング命令
            SystemCode[0] = 0xff;
            SystemCode[1] = 0xff;

            PollingParameter.SystemCode = Pin_SystemCode.AddrOfPinnedObject();
            PollingParameter.TimeSlot = 0;

            //返答用パラメータ
            RetInformation.Idm = Pin_CardIdm.AddrOfPinnedObject();
            RetInformation.Pmm = Pin_CardPmm.AddrOfPinnedObject();

            //カード情報読み取り
            ret = polling_and_get_card_information(ref PollingParameter, ref Num, ref RetInformation);
            // The managed arrays stay readable after unpinning, so the handles are released before
            // the ID is formatted.
            Pin_CardIdm.Free();
            Pin_CardPmm.Free();
            Pin_SystemCode.Free();

            string idm = IDmString(CardIdm);
            // Sixteen zero characters mean no ID bytes were written over the freshly zeroed
            // buffer. This case is reported as "0".
            if ((idm == Microsoft.VisualBasic.Strings.StrDup(16, "0"))) {
                idm = "0";
            }

            // A failed close replaces the read ID, so the caller gets "-9003" or "-9004" even when
            // polling produced an ID.
            ret = Reader_Close();
            if (ret == 0) {
                //idmを文字列化して返す
                functionReturnValue = idm;
            }
            else {
                functionReturnValue = ret.ToString();
            }
            return functionReturnValue;
        }
    }
}
