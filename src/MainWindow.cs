/*
 * Declares the queued request record for the serial exchange and the error kinds, whose values
 * index sp_err_str.
 */
namespace bl_test
{
    public partial class MainWindow
    {
        public struct QStruct
        {
            public string str;
            public ushort askadr;
            public object sender;
            public ushort cmd;
        };

        private enum sp_errors : byte
        {
            CRC_ERROR,
            TIMEOUT_ERROR,
            BW_ERROR,
            ANS_ERROR
        };
    }
}
