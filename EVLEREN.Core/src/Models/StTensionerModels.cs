/*
 * Defines the per-frame input and output of a tensioner stage. It takes settings (duck amount,
 * texture floor, release time in ms, master intensity, hero promote and four weights) plus current
 * engine, shift, suspension impact and brake lock envelopes. It reports a duck factor, texture and
 * oscillation gains, and for each of four hero channels raw, enveloped, weighted and calculated
 * gain values.
 */
namespace EVLEREN.Core.Models;

public struct StTensionerInputs
{
    public bool Enabled;
    public bool PremiumActive;
    public double DuckAmount;
    public double TextureFloor;
    public double DuckReleaseMs;
    public double MasterIntensity;
    public double HeroPromote;
    public double WeightET;
    public double WeightShift;
    public double WeightImpact;
    public double WeightBrake;

    public double EngTyresFrontEnv;
    public double EngTyresRearEnv;
    public double GearShiftEnv;
    public double RevLimiterEnv;
    public double GearShiftFwdKick;
    public double GearShiftBackKick;
    public double ClutchFreeEnv;

    public double SuspImpactFront;
    public double SuspImpactRear;
    public double BrakeLockFront;
    public double BrakeLockRear;
}

public struct StTensionerOutputs
{
    public double DuckFactor;
    public double TextureGain;
    public double OscGain;

    public double ETGain;
    public double ShiftGain;
    public double BrakeGain;
    public double ImpactGain;

    public double HeroETRaw;
    public double HeroShiftRaw;
    public double HeroBrakeRaw;
    public double HeroImpactRaw;
    public double HeroCompositeRaw;

    public double HeroETEnv;
    public double HeroShiftEnv;
    public double HeroBrakeEnv;
    public double HeroImpactEnv;
    public double HeroCompositeEnv;

    /// <summary>
    /// HeroPromote and the four weights appear again in the outputs under the same names as in the
    /// inputs. The order differs: the inputs list WeightImpact before WeightBrake, while the
    /// outputs list WeightBrake first.
    /// </summary>
    public double HeroPromote;
    public double WeightET;
    public double WeightShift;
    public double WeightBrake;
    public double WeightImpact;

    public double HeroETWeighted;
    public double HeroShiftWeighted;
    public double HeroBrakeWeighted;
    public double HeroImpactWeighted;

    public double ETGainCalc;
    public double ShiftGainCalc;
    public double BrakeGainCalc;
    public double ImpactGainCalc;
}
