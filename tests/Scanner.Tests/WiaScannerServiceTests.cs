using System;
using Xunit;

namespace EasyScan.Services.Tests
{
    public class WiaScannerServiceTests
    {
        [Fact]
        public void GetDevices_WithoutWia_ThrowsWithMessageNamingWia()
        {
            // On Linux no COM class is registered, so GetTypeFromProgID returns null.
            var ex = Assert.Throws<InvalidOperationException>(() => WiaScannerService.GetDevices());
            Assert.Equal("WIA (Windows Image Acquisition) ist auf diesem System nicht verfügbar.", ex.Message);
        }
    }
}
