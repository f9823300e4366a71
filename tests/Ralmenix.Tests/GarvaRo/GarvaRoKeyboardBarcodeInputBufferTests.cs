using GarvaRo;
using Xunit;

namespace Ralmenix.Tests.GarvaRo;

public class GarvaRoKeyboardBarcodeInputBufferTests
{
    [Fact]
    public void Fast_keys_make_one_value_and_the_buffer_is_empty_afterwards()
    {
        var buffer = new KeyboardBarcodeInputBuffer();
        var previous = -1;
        // Keys 10 ms apart count as one scan; -1 marks that there was no earlier key.
        foreach (var (character, timestamp) in new[] { ('A', 1000), ('B', 1010), ('1', 1020), ('2', 1030) })
        {
            buffer.Append(character, timestamp, previous);
            previous = timestamp;
        }

        Assert.Equal("AB12", buffer.TakeValue());
        Assert.Null(buffer.TakeValue());
    }

    [Fact]
    public void A_slow_key_starts_over_so_typed_keys_give_no_value()
    {
        var buffer = new KeyboardBarcodeInputBuffer();
        buffer.Append('x', 1000, -1);
        buffer.Append('y', 1010, 1000);
        buffer.Append('z', 1020, 1010);
        // The 380 ms gap starts over, and the three fast keys after it still give no value.
        buffer.Append('1', 1400, 1020);
        buffer.Append('2', 1410, 1400);
        buffer.Append('3', 1420, 1410);

        Assert.Null(buffer.TakeValue());

        // A lone key after a long pause gives no value either.
        buffer.Append('q', 5000, 1420);
        Assert.Null(buffer.TakeValue());
    }
}
