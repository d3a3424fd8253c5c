using System;
using System.Drawing;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeldaVia.Tests
{
    /// <summary>
    /// xUnit builds one ServiceFixture for every class marked with this collection and disposes it
    /// after the last one, so the listener starts and closes once.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    public class ServiceFixture : IDisposable
    {
        public readonly VtmService.VtmService Service = new VtmService.VtmService();

        public ServiceFixture()
        {
            Service.Start();
        }

        public void Dispose()
        {
            Service.Dispose();
        }
    }

    [Collection("service")]
    public class ServiceTests
    {
        private readonly VtmService.VtmService service;
        private readonly Vtlib vt = new Vtlib();

        public ServiceTests(ServiceFixture fixture)
        {
            service = fixture.Service;
        }

        /// <summary>
        /// This gives null when the latest request lacked the parameter, and throws if
        /// LastParameters is null.
        /// </summary>
        private string Received(string name)
        {
            return service.LastParameters[name];
        }

        private Bitmap SentImage()
        {
            Assert.Equal("/setvalue", service.LastCommand);
            // The img parameter is a file path, and the Bitmap holds that file open until
            // disposed, so each caller wraps it in using.
            return new Bitmap(Received("img"));
        }

        [Fact]
        public void ClsAndResetClearTheScreen()
        {
            Assert.Equal(0, vt.VTMCls(0));
            Assert.Equal("/setvalue", service.LastCommand);
            Assert.Equal("true", Received("clearall"));
            // Clearing the parameters means the next check can pass only on the reset's own
            // request, not on VTMCls's leftovers.
            service.LastParameters = null;
            Assert.Equal(0, vt.VTMReset());
            Assert.Equal("true", Received("clearall"));
        }

        /// <summary>
        /// Colour bytes go low byte first, so 255 gives ff0000 and 0x123456 gives 563412. Bold 3
        /// makes both weights bold, and align 15 gives top, left, right, right.
        /// </summary>
        [Theory]
        [InlineData(3, 15, 255, 1, "color:ff0000;hasGrid:true;keyWeight:bold;valueWeight:bold;vAlign:top;hAlign:left;keyAlign:right;valueAlign:right")]
        [InlineData(0, 0, 0x123456, 0, "color:563412;hasGrid:false;keyWeight:regular;valueWeight:regular;vAlign:center;hAlign:center;keyAlign:left;valueAlign:left;")]
        public void ShowFormatTextSendsEachPairAndTheStyle(int bold, int align, int color, int grid, string style)
        {
            // Each key=value item fills lineN with the key and xlineN with the value, and the item
            // without '=' adds no line3.
            Assert.Equal(0, vt.VTMShowFormatText("姓名=张三,工号=007,no pair", bold, align, color, grid));
            Assert.Equal(style, Received("style"));
            Assert.Equal("姓名", Received("line1"));
            Assert.Equal("张三", Received("xline1"));
            Assert.Equal("工号", Received("line2"));
            Assert.Equal("007", Received("xline2"));
            Assert.Equal(",*1,", Received("font2"));
            Assert.Null(Received("line3"));
        }

        [Fact]
        public void PrintTextFillsTheRowWithIndentSizeAndColour()
        {
            // The colour is byte-reversed as in ShowFormatText, so 0x563412 is sent as 123456
            // after size 20 in font2.
            Assert.Equal(0, vt.VTMPrintText(3, 2, 20, 0x563412, "您好 欢迎"));
            Assert.Equal("    您好 欢迎", Received("line2"));
            Assert.Equal("", Received("xline2"));
            Assert.Equal(",*20,,123456", Received("font2"));
            Assert.Equal("hAlign:left;vAlign:top;", Received("style"));
        }

        [Fact]
        public void DrawTextReplacesTheBitmapWithTheText()
        {
            Assert.Equal(0, vt.VTMDrawLine(1, Color.Blue.ToArgb(), 0, 300, 799, 300));
            Assert.Equal(0, vt.VTMDrawText(100, 100, "█████", "DejaVu Sans", 20, Color.Red.ToArgb(), 1));
            int red = 0;
            using (var sent = SentImage())
            {
                // The blue line drawn just before is gone at (400,300), because VTMDrawText sends
                // a fresh 245-grey bitmap holding only its text.
                Assert.Equal(Color.FromArgb(245, 245, 245).ToArgb(), sent.GetPixel(400, 300).ToArgb());
                for (int x = 100; x < 300; x++)
                {
                    red += sent.GetPixel(x, 120).ToArgb() == Color.Red.ToArgb() ? 1 : 0;
                }
            }
            // More than 20 red pixels on row 120 is enough, so exact glyph widths do not matter.
            Assert.True(red > 20, red + " red pixels");
        }

        [Fact]
        public void ShowPictureStretchesItIntoTheRegionOverTheLine()
        {
            string file = Path.Combine(Path.GetTempPath(), "meldavia-green.png");
            using (var green = new Bitmap(4, 4))
            {
                using (var g = Graphics.FromImage(green))
                {
                    g.Clear(Color.Lime);
                }
                green.Save(file);
            }
            Assert.Equal(0, vt.VTMDrawLine(1, Color.Blue.ToArgb(), 0, 10, 799, 10));
            using (var sent = SentImage())
            {
                Assert.Equal(Color.Blue.ToArgb(), sent.GetPixel(400, 10).ToArgb());
            }
            var region = new CYREVORect { Left = 200, Top = 100, Right = 400, Bottom = 300 };
            Assert.Equal(0, vt.VTMShowPicture(0, 0, file, ref region));
            using (var sent = SentImage())
            {
                // The 4x4 picture is stretched over the 200..400 by 100..300 region, so its centre
                // is lime. Unlike with VTMDrawText, the line at y=10 survives, and points outside
                // the region stay background.
                Assert.Equal(Color.Lime.ToArgb(), sent.GetPixel(300, 200).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), sent.GetPixel(400, 10).ToArgb());
                Assert.Equal(Color.FromArgb(245, 245, 245).ToArgb(), sent.GetPixel(500, 200).ToArgb());
            }
        }

        [Fact]
        public void ShowPhotoSendsThePath()
        {
            Assert.Equal(0, vt.VTMShowPhoto("/photos/张 三.jpg"));
            Assert.Equal("/photos/张 三.jpg", Received("photo"));
        }

        [Fact]
        public void SoundOutSpeakAndStop()
        {
            Assert.Equal(0, vt.CYREVOSoundOut("12"));
            Assert.Equal("/playsound", service.LastCommand);
            Assert.Equal("12", Received("code"));
            Assert.Equal(0, vt.CYREVOSpeak("请您评价"));
            Assert.Equal("请您评价", Received("text"));
            Assert.Equal(0, vt.CYREVOSoundStop());
            Assert.Equal("/playsound", service.LastCommand);
            Assert.Equal("true", Received("clearall"));
        }

        [Fact]
        public void AskForARatingAndReadItBack()
        {
            Assert.Equal(-3, vt.VTMGetComment("007"));
            Assert.Equal(0, vt.VTMAskforCommentEx("007", "/photos/007.jpg", "请评价", "评价", 3, 30));
            Assert.Equal("/askcomment", service.LastCommand);
            Assert.Equal("请评价", Received("prompt"));
            Assert.Equal("评价", Received("title"));
            Assert.Equal("3", Received("style"));
            Assert.Equal("30", Received("delay"));
            Assert.Equal(-2, vt.VTMGetComment("008"));
            Assert.Equal(-1, vt.VTMGetComment("007"));
            service.Key(3);
            Assert.Equal(5, vt.VTMGetComment("007"));
            Assert.Equal(0, vt.VTMAskforComment("008", "/photos/008.jpg", null, 20));
            // A null prompt is sent as an empty string, and the new ask clears the stored key, so
            // 008 is waiting again.
            Assert.Equal("", Received("prompt"));
            Assert.Equal(-1, vt.VTMGetComment("008"));
        }
    }
}
