/*
 * Gives every setting a fixed numeric id, with no gaps from Unknown at 0 to 202. Related settings
 * sit in consecutive blocks, so any member of a numbered series is its first member plus an
 * offset. LastSetting repeats the final value and marks the top of the range.
 */
namespace MiriRio
{
    /// <summary>
    /// This enumerator gives a number to each known settings. This list
    /// consists of all possible settings variables from all versions of the
    /// Lorvatix products.
    /// </summary>
    public enum SettingId
    {
        /// <summary>
        /// Zero is the only value tied to no setting, and it is what a default SettingId holds.
        /// </summary>
        Unknown             = 0,

        /// <summary>
        /// Memory slots run 1 to 8 and the sequences follow directly, so SeqN equals MemN plus 8,
        /// e.g. Seq3 = 3 + 8 = 11.
        /// </summary>
        Mem1                = 1,
        Mem2                = 2,
        Mem3                = 3,
        Mem4                = 4,
        Mem5                = 5,
        Mem6                = 6,
        Mem7                = 7,
        Mem8                = 8,
        Seq1                = 9,
        Seq2                = 10,
        Seq3                = 11,
        Seq4                = 12,
        Seq5                = 13,
        Seq6                = 14,
        Seq7                = 15,
        Seq8                = 16,

        /// <summary>
        /// Box series are four long in box order: UiBoxN is 16 + N, IndicationLevelBoxN is 20 + N
        /// and SerialNrAssignmentBoxN is 35 + N.
        /// </summary>
        UiBox1              = 17,
        UiBox2              = 18,
        UiBox3              = 19,
        UiBox4              = 20,

        IndicationLevelBox1 = 21,
        IndicationLevelBox2 = 22,
        IndicationLevelBox3 = 23,
        IndicationLevelBox4 = 24,

        UserWeight          = 25,

        /// <summary>
        /// There are five axes in the order seat height, seat angle, back angle, legs angle and
        /// seat standing, each with Min then Max, so axis k counted from 0 has Min at 26 + 2k and
        /// Max at 27 + 2k.
        /// </summary>
        SeatHeightMin       = 26,
        SeatHeightMax       = 27,
        SeatAngleMin        = 28,
        SeatAngleMax        = 29,
        BackAngleMin        = 30,
        BackAngleMax        = 31,
        LegsAngleMin        = 32,
        LegsAngleMax        = 33,
        SeatStandingMin     = 34,
        SeatStandingMax     = 35,

        SerialNrAssignmentBox1  = 36,
        SerialNrAssignmentBox2  = 37,
        SerialNrAssignmentBox3  = 38,
        SerialNrAssignmentBox4  = 39,

        StandAndDrive       = 40,

        SettingsDownloaded  = 41,

        // "Fast mode" min-max speed settings

        SeatHeightSpeedOut      = 42,
        /// <summary>
        /// The speed block keeps that axis order with Out before In, each 16 above the matching Min
        /// or Max: SeatStandingMin 34 + 16 = 50 = SeatStandingSpeedOut.
        /// </summary>
        SeatHeightSpeedIn       = 43,
        SeatAngleSpeedOut       = 44,
        SeatAngleSpeedIn        = 45,
        BackAngleSpeedOut       = 46,
        BackAngleSpeedIn        = 47,
        LegsAngleSpeedOut       = 48,
        LegsAngleSpeedIn        = 49,
        SeatStandingSpeedOut    = 50,
        SeatStandingSpeedIn     = 51,

        // "Enable memory programming"
        Seq1StartPoint          = 52,
        Seq2StartPoint          = 53,
        Seq3StartPoint          = 54,
        Seq4StartPoint          = 55,
        Seq5StartPoint          = 56,
        Seq6StartPoint          = 57,
        Seq7StartPoint          = 58,
        Seq8StartPoint          = 59,

        /// <summary>
        /// Start points (51 + N), end points (59 + N) and LastSavedByN (67 + N) are each eight long
        /// and follow sequence numbering, e.g. Seq8EndPoint = 59 + 8 = 67.
        /// </summary>
        Seq1EndPoint            = 60,
        Seq2EndPoint            = 61,
        Seq3EndPoint            = 62,
        Seq4EndPoint            = 63,
        Seq5EndPoint            = 64,
        Seq6EndPoint            = 65,
        Seq7EndPoint            = 66,
        Seq8EndPoint            = 67,
        LastSavedBy1            = 68,
        LastSavedBy2            = 69,
        LastSavedBy3            = 70,
        LastSavedBy4            = 71,
        LastSavedBy5            = 72,
        LastSavedBy6            = 73,
        LastSavedBy7            = 74,
        LastSavedBy8            = 75,

        BlinkTimeout            = 76,
        InhibitLevelFilterTime  = 77,
        EnableChargeSense       = 78,
        EnableBrakeRelease      = 79,

        TiltType        = 80,
        LiftType        = 81,
        BackType        = 82,
        LegsType        = 83,
        RaiseType       = 84,
        SeatingSystem   = 85,
        ChassisType     = 86,

        /// <summary>
        /// Act blocks are triples in Min, Max, Def order: seat at 87, then tilt, back, legs and
        /// raise at 90, 93, 96 and 99, so each Def is its Min plus 2.
        /// </summary>
        ActSeatMin      = 87,
        ActSeatMax      = 88,
        ActSeatDef      = 89,

        IdActTiltMin    = 90,
        IdActTiltMax    = 91,
        IdActTiltDef    = 92,
        IdActBackMin    = 93,
        IdActBackMax    = 94,
        IdActBackDef    = 95,
        IdActLegsMin    = 96,
        IdActLegsMax    = 97,
        IdActLegsDef    = 98,
        IdActRaiseMin   = 99,
        IdActRaiseMax   = 100,
        IdActRaiseDef   = 101,


        IdAxesOrder             = 102,
        IdNodeInfo              = 103,
        IdLatchedDrive          = 104,
        /// <summary>
        /// The general-parameter ids keep id = 104 + N: IdGeneralParameter1 is 105 and
        /// IdGeneralParameter32 is 136.
        /// </summary>
        IdGeneralParameter1     = 105,
        IdGeneralParameter2     = 106,
        IdGeneralParameter3     = 107,
        IdGeneralParameter4     = 108,
        IdGeneralParameter5     = 109,
        IdGeneralParameter6     = 110,
        IdGeneralParameter7     = 111,
        IdGeneralParameter8     = 112,
        IdGeneralParameter9     = 113,
        IdGeneralParameter10    = 114,
        IdGeneralParameter11    = 115,
        IdGeneralParameter12    = 116,
        IdGeneralParameter13    = 117,
        IdGeneralParameter14    = 118,
        IdGeneralParameter15    = 119,
        IdGeneralParameter16    = 120,
        IdGeneralParameter17    = 121,
        IdGeneralParameter18    = 122,
        IdGeneralParameter19    = 123,
        IdGeneralParameter20    = 124,
        IdGeneralParameter21    = 125,
        IdGeneralParameter22    = 126,
        IdGeneralParameter23    = 127,
        IdGeneralParameter24    = 128,
        IdGeneralParameter25    = 129,
        IdGeneralParameter26    = 130,
        IdGeneralParameter27    = 131,
        IdGeneralParameter28    = 132,
        IdGeneralParameter29    = 133,
        IdGeneralParameter30    = 134,
        IdGeneralParameter31    = 135,
        IdGeneralParameter32    = 136,

        /// <summary>
        /// Type limits pair Min on an odd id with Max on the next even id, for eight kinds from 137
        /// to 152.
        /// </summary>
        AbsMinTiltType          = 137,
        AbsMaxTiltType          = 138,
        AbsMinElevatorType      = 139,
        AbsMaxElevatorType      = 140,
        AbsMinLegrestType       = 141,
        AbsMaxLegrestType       = 142,
        AbsMinReclineType       = 143,
        AbsMaxReclineType       = 144,
        AbsMinOption4Type       = 145,
        AbsMaxOption4Type       = 146,
        AbsMinOption3Type       = 147,
        AbsMaxOption3Type       = 148,
        AbsMinOption2Type       = 149,
        AbsMaxOption2Type       = 150,
        AbsMinOption1Type       = 151,
        AbsMaxOption1Type       = 152,

        /// <summary>
        /// Each axis has four ids, dealer Min and Max, then absolute Min and Max, starting at 153
        /// for tilt, 157 for back, 161 for legs and 165 for elevator travel.
        /// </summary>
        DealerMinTiltAngle      = 153,
        DealerMaxTiltAngle      = 154,
        AbsMinTiltAngle         = 155,
        AbsMaxTiltAngle         = 156,
        DealerMinBackAngle      = 157,
        DealerMaxBackAngle      = 158,
        AbsMinBackAngle         = 159,
        AbsMaxBackAngle         = 160,
        DealerMinLegsAngle      = 161,
        DealerMaxLegsAngle      = 162,
        AbsMinLegsAngle         = 163,
        AbsMaxLegsAngle         = 164,
        DealerMinElevatorTravel = 165,
        DealerMaxElevatorTravel = 166,
        AbsMinElevatorTravel    = 167,
        AbsMaxElevatorTravel    = 168,

        /// <summary>
        /// Each axis has six ids: a dealer low-speed value with its absolute Min and Max, then a
        /// dealer drive-inhibit value with its own Min and Max. They start at 169, 175, 181 and 187
        /// for tilt, back, legs and elevator.
        /// </summary>
        DealerTiltLowSpeedAngle = 169,
        AbsMinTiltLowSpeed      = 170,
        AbsMaxTiltLowSpeed      = 171,
        DealerTiltDriveInhibit  = 172,
        AbsMinTiltDriveInhibit  = 173,
        AbsMaxTiltDriveInhibit  = 174,

        DealerBackLowSpeedAngle     = 175,
        AbsMinBackLowSpeedAngle     = 176,
        AbsMaxBackLowSpeedAngle     = 177,
        DealerBackDriveInhibit      = 178,
        AbsMinBackDriveInhibit      = 179,
        AbsMaxBackDriveInhibit      = 180,

        DealerLegLowSpeedAngle      = 181,
        AbsMinLegLowSpeedAngle      = 182,
        AbsMaxLegLowSpeedAngle      = 183,
        DealerLegDriveInhibit       = 184,
        AbsMinLegDriveInhibit       = 185,
        AbsMaxLegDriveInhibit       = 186,

        DealerElevatorLowSpeedHeight    = 187,
        AbsMinDealerElevatorLowSpeedHeight = 188,
        AbsMaxDealerElevatorLowSpeedHeight = 189,
        DealerElevatorDriveInhibit      = 190,
        AbsMinElevatorDriveInhibit      = 191,
        AbsMaxElevatorDriveInhibit      = 192,

        TiltAdapterCompensation         = 193,

        /// <summary>
        /// The same 104 + N offset holds here, so GeneralParameter90 is 194 and GeneralParameter98
        /// is 202.
        /// </summary>
        GeneralParameter90      = 194,
        GeneralParameter91      = 195,
        GeneralParameter92      = 196,
        GeneralParameter93      = 197,
        GeneralParameter94      = 198,
        GeneralParameter95      = 199,
        GeneralParameter96      = 200,
        GeneralParameter97      = 201,
        GeneralParameter98      = 202,

        /// <summary>
        /// LastSetting equals GeneralParameter98, so the two can't be separate cases in one switch,
        /// and turning 202 into a name may give either. An array of LastSetting + 1 = 203 entries
        /// has a slot for every id.
        /// </summary>
        LastSetting             = 202

    }
}
