using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace spv40_renrelor
{
    /// <summary>
    /// An APP firmware file: its bytes and its resource table.
    /// </summary>
    public class spv_app
    {
        public byte[] app_datas;
        /// <summary>
        /// The resources of the table at 0x20, in table order.
        /// </summary>
        public List<(int offset, int size)> resources = new List<(int offset, int size)>();

        /// <summary>
        /// 0, or &lt; 0 for a file too short, with a wrong magic, or with a resource past its end.
        /// </summary>
        public int try_decode(byte[] datas)
        {
            if (datas.Length < 0x60 || BitConverter.ToUInt32(datas, 4) != 0x40565053)
            {
                return -1;
            }
            var list = new List<(int offset, int size)>();
            //资源表：最多4项，每项16字节，长度为0的项结束
            for (int i = 0; i < 4; i++)
            {
                int offset = BitConverter.ToInt32(datas, 0x20 + i * 16);
                int size = BitConverter.ToInt32(datas, 0x20 + i * 16 + 4);
                if (size == 0)
                {
                    break;
                }
                if (offset < 0 || size < 0 || (long)offset + size > datas.Length)
                {
                    return -2;
                }
                list.Add((offset, size));
            }
            app_datas = datas;
            resources = list;
            return 0;
        }

        /// <summary>
        /// Reads the file; a read error or a refused file is shown here and gives &lt; 0.
        /// </summary>
        public int try_decode(string filename)
        {
            byte[] datas;
            try
            {
                datas = File.ReadAllBytes(filename);
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取固件失败 Fail To Load APP File：" + ex.Message, "错误 Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return -3;
            }
            int err = try_decode(datas);
            if (err != 0)
            {
                MessageBox.Show("无法识别的固件 Invalid APP File：" + filename, "错误 Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return err;
        }
    }
}
