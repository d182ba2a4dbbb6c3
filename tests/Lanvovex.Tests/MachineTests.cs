/*
 * Checks that Machine maps board-maker strings to a suggested vendor app, giving null for an
 * unlisted maker, and that a path with no drive letter is classed Unknown.
 */
using FenteVel.Core;

namespace Lanvovex.Tests;

public class MachineTests
{
    [Theory]
    [InlineData("LENOVO", "Lenovo Vantage or Legion Zone")]
    [InlineData("ASUSTeK COMPUTER INC.", "Armoury Crate or MyASUS")]
    [InlineData("Micro-Star International Co., Ltd.", "MSI Center")]
    [InlineData("Contoso", null)]
    public void MakerAppFor_suggests_the_vendor_app(string maker, string? app)
        => Assert.Equal(app, Machine.MakerAppFor(maker));

    [Fact]
    public void DriveOf_a_path_without_a_drive_letter_is_Unknown()
        => Assert.Equal(DriveKind.Unknown, Machine.DriveOf("games/steam"));
}
