namespace MiriRio
{
    /// <summary>
    /// This enumerator gives a number to each known settings link operation.
    /// </summary>
    public enum SettingLinkOperations
    {
        /// <summary>
        /// Min, Max, MinMax and Bool are the named operations, 0 to 3.
        /// </summary>
        Min         = 0,
        Max         = 1,
        MinMax      = 2,
        Bool        = 3,
        /// <summary>
        /// Undefined1 to Undefined7 fill 4 to 10 so that Defined1 stays at 11.
        /// </summary>
        Undefined1  = 4,
        Undefined2  = 5,
        Undefined3  = 6,
        Undefined4  = 7,
        Undefined5  = 8,
        Undefined6  = 9,
        Undefined7  = 10,
        Defined1    = 11,
        Defined2    = 12,
        /// <summary>
        /// The comparisons the settings views check: value1 is a constant or, for a Setting
        /// reference, the id of the other setting. Each has its own number, so no two names
        /// share a case.
        /// </summary>
        EqualToOrGreaterThan = 13,
        EqualToOrLessThen = 14,
        Between = 15,
        ValueRange = 16,
        EitherOr = 17,
        EitherAnd = 18,
        EitherEitherOr = 19,
        EitherEitherEitherOr = 20,
        EitherEitherEitherEitherOr = 21,
        EitherEitherEitherEitherEitherOr = 22,
        EitherEitherEitherEitherOrOr = 23,
        EitherEitherEitherEitherEitherOrOr = 24,
        NotEither = 25,
        EitherAndNotEither = 26
    }
}
