using System;
using ChipProgramming;
using Xunit;

namespace PrileNia.Tests
{
    public class DeviceIdTests
    {
        /// <summary>
        /// The top byte of a socket's ID names the chip family.
        /// </summary>
        [Theory]
        [InlineData(0xEF4018u, "AssocatedByOthers")]
        [InlineData(0x01008000u, "PreAssocated")]
        [InlineData(0x02010000u, "AssocatedByMe")]
        [InlineData(0x00FFFFFFu, "Null")]
        [InlineData(0u, "Null")]
        public void IdStateTellsChipFamily(uint id, string state)
        {
            Assert.Equal(Enum.Parse<ChipProgrammer.IdState>(state), ChipProgrammer.GetIdState(id));
        }
    }
}
