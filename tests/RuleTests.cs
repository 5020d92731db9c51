using Xunit;
using static Game;

/// <summary>The rules and error paths that the scan rests on, in one game run.</summary>
public class RuleTests
{
    [Fact]
    public void Scan_filters_rejects_and_falls_back()
    {
        string log = Run(Resources
            + "RESOURCE_DEFINITION\n{\nname = MonoPropellant\ndensity = 0.004\nvolume = 0\n}\n"
            + "RESOURCE_DEFINITION\n{\nname = Exotic\ndensity = 0.001\n}\n"
            + Part("jet", "LiquidFuel=1,IntakeAir=15")
            + Part("generator", "ElectricCharge=1")
            + Part("broken", "LiquidFuel=0,Oxidizer=1")
            + Part("exotic", "Exotic=1,MonoPropellant=1,Unknown=1")
            + Part("twin_a", "LiquidFuel=1") + Part("twin.a", "LiquidFuel=1")
            + Part("deep_part", "LiquidFuel=1", "MODULE\n{\nname = Modes\nOUTER\n{\nname = outer\nINNER\n{\n"
                + Propellants("LiquidFuel=1,Oxidizer=4") + "}\n}\nBAD\n{\n" + Propellants("LiquidFuel=x")
                + "CHILD\n{\n" + Propellants("LiquidFuel=1,Oxidizer=5") + "}\n}\n}\n"
                + "MODULE\n{\nname = FuelConfiguration\nfuels = LiquidFuel,Oxidizer\nratios = 1\n}\n"));
        // IntakeAir and ElectricCharge are left out before normalising; a mix of only those is dropped silently.
        Assert.Contains("Stored fuel unit ratio: LiquidFuel=1.00\n", log);
        Assert.DoesNotContain("IntakeAir=", log);
        Assert.DoesNotContain("ElectricCharge=", log);
        // A non-positive or unparsable ratio rejects the whole mix.
        Assert.Contains("[WRN] [FuelSwitchConfigurator:EngineRatios] broken (T) / engine 1 / Main / loaded default: missing or invalid propellant ratios\n", log);
        Assert.Contains("deep.part (T) / Modes / BAD: incomplete or invalid propellant declaration; cannot calculate variant.\n", log);
        // Variants at any depth; a bad PROPELLANT abandons its node and children.
        Assert.Contains("Stored fuel unit ratio: LiquidFuel=1.00 : Oxidizer=4.00\n", log);
        Assert.DoesNotContain("Oxidizer=5.00", log);
        Assert.Contains("deep.part (T) / FuelConfiguration / unnamed: mismatched fuels and ratios\n", log);
        Assert.Contains("twin.a (T): cannot uniquely locate part config; variants not scanned.\n", log);
        // Liters fallback without a positive volume: 5 L for the listed stock names, 1 L for others.
        Assert.Contains("MonoPropellant: 5 L/unit (fallback); density=0.00400000018999 t/unit\n", log);
        Assert.Contains("Exotic: 1 L/unit (fallback); density=0.0010000000475 t/unit\n", log);
        Assert.Contains("Tank Exotic: unit%=33.33; volume%=14.29; mass%=n/a; units/1000L=142.86\n", log);
        Assert.Contains("END scan: 7 engine parts; 6 mixture occurrences; 3 unique mixtures; 3 duplicates omitted; 6 warnings.", log);
    }
}
