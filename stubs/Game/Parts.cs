// Stand-in for the game's part classes: each a BasePart of its own kind.
public class Frame : BasePart { }
public class BoxFrame : Frame
{
    public override bool CanBeEnclosed() => false;
}
public class MotorWheel : BasePart { }
public class OffRoadWheel : MotorWheel { }
public class StickyWheel : MotorWheel { }
public class Rocket : BasePart { }
public class Umbrella : BasePart { }
public class PoweredUmbrella : Umbrella { }
public class Spring : BasePart { }
public class Fan : BasePart { }
public class FanPropeller : Fan { }
public class SuperMagnet : BasePart { }
