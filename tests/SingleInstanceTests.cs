using System;
using System.Runtime.InteropServices;
using Xunit;

namespace SolvaLio.PdfReader.Tests
{
    public class SingleInstanceTests
    {
        [Fact]
        public void HandedOverPathComesBackWhole()
        {
            string path = @"D:\资料\元圭 测试.pdf";
            IntPtr cds = SingleInstance.ToCopyData(path);
            try { Assert.Equal(path, SingleInstance.FromCopyData(cds)); }
            finally { Marshal.FreeHGlobal(cds); }
            Assert.Null(SingleInstance.FromCopyData(IntPtr.Zero));
        }
    }
}
