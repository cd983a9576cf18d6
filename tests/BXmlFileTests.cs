/*
 * Round-trips documents through bXMLWrapper's binary file form and checks what lookups return when
 * nothing matches. In the first test the writer and reader share only the file on disk, so
 * everything the reader finds has passed through bXMLFile_WriteBinary and bXMLFile_ReadBinary.
 */
using System;
using System.IO;
using bXMLManaged;
using Xunit;

namespace RVTFabExchange.Tests
{
    public class BXmlFileTests
    {
        [Fact]
        public unsafe void WrittenFileReadsBackByTagNameInAnotherWrapper()
        {
            string path = Path.GetTempFileName();
            var writer = new bXMLWrapper(path, 4);
            writer.AddTag(0, "doc");
            writer.AddTag(1, "item");
            writer.AddTag(2, "name");
            writer.AddTag(3, "value");
            IntPtr root = writer.AddRootElement(0);
            // This first child carries tag 2, so the item becomes the root's second child, as the
            // reader checks by index.
            writer.AddChildElement(root, 2);
            IntPtr item = writer.AddChildElement(root, 1);
            writer.SetText(item, "duct");
            writer.SetTextAttribute(item, 2, "guid-1");
            writer.SetRealAttribute(item, 3, 2.5);
            writer.SetReal(writer.AddChildElement(item, 3), 12.25);
            double[] reals = { 1.5, -2, 3 };
            int[] ints = { 7, 8, 9 };
            fixed (double* r = reals)
                writer.SetRealArray(writer.AddChildElement(item, 2), r, 3);
            fixed (int* i = ints)
                writer.SetIntArray(writer.AddChildElement(item, 1), i, 3);
            writer.bXMLFile_WriteBinary();

            // The reader names the same four tags under reversed indices (doc is 3, value is 0),
            // so each lookup below finds its element only if ids resolve through the tag names
            // stored in the file.
            var reader = new bXMLWrapper(path, 4);
            reader.bXMLFile_ReadBinary();
            reader.AddTag(3, "doc");
            reader.AddTag(2, "item");
            reader.AddTag(1, "name");
            reader.AddTag(0, "value");
            IntPtr rootRead = reader.RootElement();
            Assert.Equal(2, reader.ChildCount(rootRead));
            IntPtr itemRead = reader.GetChildByTag(rootRead, 2);
            Assert.Equal(reader.GetChildByIndex(rootRead, 1), itemRead);
            Assert.Equal("duct", reader.GetTextData(itemRead));
            Assert.Equal("guid-1", reader.GetTextAttribute(itemRead, 1));
            Assert.Equal(2.5, reader.GetRealAttribute(itemRead, 0));
            Assert.Equal(12.25, reader.GetRealData(reader.GetChildByTag(itemRead, 0)));
            IntPtr realsRead = reader.GetChildByTag(itemRead, 1);
            Assert.Equal(new[] { 1.5, -2, 3 }, new[] { reader.GetRealData(realsRead, 0), reader.GetRealData(realsRead, 1), reader.GetRealData(realsRead, 2) });
            // The int array {7, 8, 9} is read through the real accessor, which also serves int
            // arrays, so entry 1 comes back as 8.0.
            Assert.Equal(8.0, reader.GetRealData(reader.GetChildByTag(itemRead, 2), 1));
            File.Delete(path);
        }

        [Fact]
        public void AbsentChildAndAttributesGiveZeroNullAndNaN()
        {
            var writer = new bXMLWrapper(Path.GetTempFileName(), 3);
            writer.AddTag(0, "doc");
            writer.AddTag(1, "item");
            writer.AddTag(2, "name");
            IntPtr root = writer.AddRootElement(0);
            writer.AddChildElement(root, 1);
            // The root's only child is an item, so looking up a name child gives a zero pointer.
            Assert.Equal(IntPtr.Zero, writer.GetChildByTag(root, 2));
            Assert.Null(writer.GetTextAttribute(root, 2));
            Assert.True(double.IsNaN(writer.GetRealAttribute(root, 2)));
        }

        [Fact]
        public void EmptyFileReadsAsDocumentWithoutRoot()
        {
            // GetTempFileName creates the file with no bytes, so the read finds it present but
            // empty and the document keeps no root.
            string path = Path.GetTempFileName();
            var reader = new bXMLWrapper(path, 1);
            reader.bXMLFile_ReadBinary();
            Assert.Equal(IntPtr.Zero, reader.RootElement());
            File.Delete(path);
        }
    }
}
