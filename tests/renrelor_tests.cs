/*
 * These xUnit tests cover the whole program. start_tests checks that language_flag 1 turns the
 * main window and both dialogs English. encrypt_tests builds an APP image, encrypts its area with
 * encrypt_form's private do_encrypt called by reflection, and checks the rewritten checksums; it
 * also checks that spv_app refuses bad files. erase_tests resets the board and its flash file
 * before each test, clicks Erase through both reset paths, and reads main_form's log box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using spv40_board;
using spv40_renrelor;
using Xunit;

// The forms share one display and the stand-in board is one for the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class start_tests
{
    [Fact]
    public void main_window_opens_both_dialogs_in_the_configured_language()
    {
        var titles = new List<string>();
        using (var main = new main_form())
        using (var timer = new Timer { Interval = 100 })
        {
            // Set before Show, because Load reads it.
            main.renrelor_config.language_flag = 1;
            main.Show();
            // closes each dialog that the buttons open, once it is up
            timer.Tick += (sender, e) =>
            {
                // ToList copies the forms first, because closing one changes
                // Application.OpenForms; Visible skips a dialog not yet up.
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f != main && f.Visible).ToList())
                {
                    titles.Add(form.Text);
                    form.Close();
                }
            };
            // The timer must run before the clicks: each PerformClick blocks in ShowDialog's modal
            // loop, and only a Tick inside that loop ends it.
            timer.Start();
            ((Button)main.Controls["btn_encrypt"]).PerformClick();
            ((Button)main.Controls["btn_eraseflash"]).PerformClick();
            Assert.Equal("SPV40 Firmware Tool", main.Text);
            // One title per dialog, in click order.
            Assert.Equal(new[] { "SDK Encryption", "EraseFlash" }, titles);
        }
    }
}

public class encrypt_tests
{
    // An APP file of 0x1000 bytes: encrypted area 0x200 of 0x400 bytes, resources at 0x200
    // (0x400 bytes) and 0x600 (0x100 bytes), then an empty entry that ends the table before a
    // last entry that would reach past the end.
    public static byte[] make_app()
    {
        var datas = new byte[0x1000];
        // Seed 1 makes every call give the same bytes, which the comparison with a fresh make_app
        // relies on.
        new Random(1).NextBytes(datas);
        // Each int lands at offset i * 4: word 1 is the magic at offset 4, and words 8 to 23 are
        // the 16-byte table entries at 0x20, 0x30, 0x40 and 0x50. The last entry would end at
        // 0xF00 + 0x200 = 0x1100, past 0x1000.
        int[] head = { 0, 0x40565053, 0x200, 0x4F414D00, 0x400, 0, 0, 0,
                       0x200, 0x400, 0, 0, 0x600, 0x100, 0, 0, 0, 0, 0, 0, 0xF00, 0x200, 0, 0 };
        for (int i = 0; i < head.Length; i++)
        {
            BitConverter.GetBytes(head[i]).CopyTo(datas, i * 4);
        }
        return datas;
    }

    [Fact]
    public void encrypt_changes_the_area_and_rewrites_each_resource_checksum()
    {
        var datas = make_app();
        var area = datas.Skip(0x200).Take(0x400).ToArray();
        // encrypt_form's own encryption, then the checksum rewrite as btn_encrypt_Click joins them
        var args = new object[] { area, 0x12345678 };
        using (var form = new encrypt_form())
        {
            Assert.Equal(0, typeof(encrypt_form).GetMethod("do_encrypt", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args));
        }
        ((byte[])args[0]).CopyTo(datas, 0x200);
        var app = new spv_app();
        Assert.Equal(0, app.try_decode(datas));
        int[] sums = main_form.calcu_resource_checksum(app);
        for (int i = 0; i < sums.Length; i++)
        {
            // Each checksum goes in the last word of its 16-byte entry: 0x2C for entry 0 and 0x3C
            // for entry 1.
            BitConverter.GetBytes(sums[i]).CopyTo(datas, 32 + i * 16 + 12);
        }

        Assert.False(datas.Skip(0x200).Take(0x400).SequenceEqual(make_app().Skip(0x200).Take(0x400)));
        // Two, because the zero-size entry at 0x40 ends the table.
        Assert.Equal(2, sums.Length);
        // Resource 0 covers the encrypted area, so its checksum must be the sum of the encrypted
        // bytes.
        Assert.Equal(datas.Skip(0x200).Take(0x400).Sum(b => b), BitConverter.ToInt32(datas, 0x2C));
        Assert.Equal(datas.Skip(0x600).Take(0x100).Sum(b => b), BitConverter.ToInt32(datas, 0x3C));
    }

    [Theory]
    [InlineData("short")]
    [InlineData("magic")]
    [InlineData("resource past the end")]
    public void spv_app_refuses_a_bad_file(string fault)
    {
        var datas = make_app();
        if (fault == "short")
        {
            // 0x5F is one byte under the 0x60 minimum.
            datas = datas.Take(0x5F).ToArray();
        }
        if (fault == "magic")
        {
            datas[4] ^= 1;
        }
        if (fault == "resource past the end")
        {
            // Sets the size of entry 1 (0x30 + 4), so 0x600 + 0xA01 = 0x1001 ends one byte past
            // the file and try_decode gives -2.
            BitConverter.GetBytes(0xA01).CopyTo(datas, 0x34);
        }
        Assert.True(new spv_app().try_decode(datas) < 0);
    }
}

public class erase_tests
{
    public erase_tests()
    {
        // xUnit builds the class anew for each test, so every test starts with the board in its
        // application and the flash all 0x5A, which tells erased bytes from untouched ones.
        spv40_device.in_boot_rom = false;
        File.WriteAllBytes(spv40_device.flash_file, Enumerable.Repeat((byte)0x5A, spv40_device.flash_size).ToArray());
    }

    // Clicks "Erase" in an EraseFlash that a main_form opens, in English; gives the main log.
    private static string erase(string addr, string len, bool flag_filter_driver)
    {
        using (var main = new main_form())
        using (var erase_form = new EraseFlash())
        {
            main.renrelor_config.language_flag = 1;
            main.renrelor_config.flag_filter_driver = flag_filter_driver;
            erase_form.vid_short = main.renrelor_config.dev_vid;
            erase_form.pid_short = main.renrelor_config.dev_pid;
            EraseFlash.er_addr = addr;
            EraseFlash.er_len = len;
            // Show, not ShowDialog, so the click below runs without a modal loop.
            erase_form.Show(main);
            ((Button)erase_form.Controls["btn_eraseflash"]).PerformClick();
            return main.Controls["txb_log"].Text;
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void erase_writes_ff_over_the_range_only_and_reboots(bool flag_filter_driver)
    {
        // The address is hex and the length decimal: 0x1000 bytes from 0x1000, so 0x1000 to
        // 0x1FFF.
        erase("1000", "4096", flag_filter_driver);
        var flash = File.ReadAllBytes(spv40_device.flash_file);
        Assert.True(flash.Skip(0x1000).Take(0x1000).All(b => b == 0xFF));
        Assert.True(flash.Take(0x1000).Concat(flash.Skip(0x2000)).All(b => b == 0x5A));
        // End-and-reboot has put the board back into its application.
        Assert.False(spv40_device.in_boot_rom);
    }

    [Fact]
    public void erase_past_the_flash_end_is_reported_in_the_log()
    {
        // 0x3FFF00 + 512 = 0x400100, past the 0x400000-byte flash, so the boot ROM refuses the
        // write.
        Assert.Contains("Erase Data Incomplete", erase("3FFF00", "512", false));
    }

    [Fact]
    public void erase_without_a_board_in_its_application_fails_the_reset()
    {
        // In the boot ROM the board no longer answers to the application's VID:PID 0x1209:0x0001,
        // so the reset finds no device.
        spv40_device.in_boot_rom = true;
        Assert.Contains("Fail To Reset Device", erase("1000", "4096", false));
    }
}
