using Xunit;

namespace DGUS.Tests.VeldeZaTools
{
    public class AddressAllocatorTests
    {
        [Fact]
        public void VariablesGetAlignedAddressesSharedByBoundIdAndAroundFixedBlocks()
        {
            var allocator = new AddressAllocator();

            Assert.Equal(0x1000, allocator.Allocate(0, 1, 3, 0));
            Assert.Equal(0x1004, allocator.Allocate(0, 2, 2, 0));
            Assert.Equal(0x1000, allocator.Allocate(0, 1, 3, 0));      // same control, same address

            // A control bound to itself keeps its own address; controls bound to it share it.
            Assert.Equal(0x2000, allocator.Allocate(7, 7, 4, 0x2000));
            Assert.Equal(0x2000, allocator.Allocate(7, 8, 4, 0));

            // 0x1006 + 0xFFC would overlap the fixed block, so it moves past it.
            Assert.Equal(0x2004, allocator.Allocate(0, 3, 0xFFC, 0));
            Assert.Equal(0x3000, allocator.Allocate(0, 4, 1, 0));

            Assert.Equal(0x8000, allocator.Allocate(0, 5, 3, 0, isSp: true));
            Assert.Equal(0x8003, allocator.Allocate(0, 6, 1, 0, isSp: true));
            // A control bound to an SP variable shares its address.
            Assert.Equal(0x8004, allocator.Allocate(9, 10, 2, 0, isSp: true));
            Assert.Equal(0x8004, allocator.Allocate(9, 11, 2, 0));
        }

        [Fact]
        public void AllocationPastTheAddressSpaceFailsAndTheNextOneStillFits()
        {
            var allocator = new AddressAllocator();
            Assert.Equal(0x1000, allocator.Allocate(0, 1, 2, 0));

            Assert.Equal(0, allocator.Allocate(0, 2, 0x7000, 0));
            Assert.Equal(0x1002, allocator.Allocate(0, 3, 0x7FFB - 0x1002, 0));
            Assert.Equal(0, allocator.Allocate(0, 4, 2, 0));

            Assert.Equal(0, allocator.Allocate(0, 5, 0x8000, 0, isSp: true));
            Assert.Equal(0x8000, allocator.Allocate(0, 6, 0x7FFF, 0, isSp: true));
        }
    }
}
