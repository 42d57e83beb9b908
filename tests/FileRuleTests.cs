/*
 * Tests FileReceiver. SafeRelative turns a sent name into a relative path that stays inside the
 * target folder. The Begin, Data and End messages (kinds 21, 22 and 23) carry a file by its id and
 * write it under that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace VeldaFen.Tests
{
    public class FileRuleTests
    {
        static readonly string S = Path.DirectorySeparatorChar.ToString();

        [Fact]
        public void SafeNamesStayInsideTheFolder()
        {
            // The ".." and "." segments and the empty parts are dropped, and both slash kinds
            // split, so only a, b and c remain.
            Assert.Equal("a" + S + "b" + S + "c", FileReceiver.SafeRelative("../a//./b\\c"));
            // An invalid file-name character becomes an underscore, and the trailing dot and space
            // are removed.
            Assert.Equal("x_y", FileReceiver.SafeRelative("x" + Path.GetInvalidFileNameChars()[0] + "y. "));
            // A name with nothing left after cleanup gets the fallback name shown here.
            Assert.Equal("파일", FileReceiver.SafeRelative("../.."));
            // Fourteen segments are cut down to twelve.
            Assert.Equal(12, FileReceiver.SafeRelative("1/2/3/4/5/6/7/8/9/10/11/12/13/14").Split(Path.DirectorySeparatorChar).Length);
        }

        [Fact]
        public void SameNameGetsANumberAndUnknownIdsAreDropped()
        {
            string dir = Path.Combine(Path.GetTempPath(), "recv-" + Guid.NewGuid().ToString("N"));
            var r = new FileReceiver(dir);
            var landed = new List<string>();
            // Both files use the same name. The Data payload is the 4-byte id followed by the
            // content, and End returns the relative path where the file landed.
            for (uint id = 1; id <= 2; id++)
            {
                var h = new Dictionary<string, object>();
                h["id"] = (int)id; h["name"] = "docs/note.txt";
                r.Begin(Bytes.Msg(21, Encoding.UTF8.GetBytes(Json.To(h))));
                var d = new byte[4]; Bytes.U32(d, 0, id);
                r.Data(Bytes.Msg(22, Bytes.Join(d, Encoding.UTF8.GetBytes("hi" + id))));
                landed.Add(r.End(Bytes.Msg(23, d)));
            }
            var unknown = new byte[4]; Bytes.U32(unknown, 0, 9);
            // End for id 9, which never began, returns null and writes nothing.
            Assert.Null(r.End(Bytes.Msg(23, unknown)));
            Assert.Equal("docs" + S + "note.txt", landed[0]);
            Assert.Equal("docs" + S + "note (2).txt", landed[1]);
            Assert.Equal("hi2", File.ReadAllText(Path.Combine(dir, landed[1])));
        }
    }
}
