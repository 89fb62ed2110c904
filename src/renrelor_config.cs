using System.IO;
using System.Xml.Serialization;

namespace spv40_renrelor
{
    /// <summary>
    /// The program's settings, read from renrelor_config.xml beside the exe.
    /// </summary>
    public class renrelor_config
    {
        /// <summary>
        /// 0 selects the Chinese texts, any other value English.
        /// </summary>
        public int language_flag = 0;
        /// <summary>
        /// true resets the board through LibUsbDotNet, false through its HID interface.
        /// </summary>
        public bool flag_filter_driver = false;
        /// <summary>
        /// The board's VID/PID while it runs its application (decimal in the file).
        /// </summary>
        public ushort dev_vid = 0x1209;
        public ushort dev_pid = 0x0001;

        /// <summary>
        /// A missing file gives the defaults above.
        /// </summary>
        public static renrelor_config load(string filename)
        {
            if (File.Exists(filename) == false)
            {
                return new renrelor_config();
            }
            using (var sr = new StreamReader(filename))
            {
                return (renrelor_config)new XmlSerializer(typeof(renrelor_config)).Deserialize(sr);
            }
        }
    }
}
