namespace Hermes.Data
{
    /// <summary>
    /// The result of one finished product (DUT).
    /// </summary>
    public enum DUTStateEnum
    {
        NONE,
        DONE,
        FAIL,
        REJECT,
        REJECT1,
        REJECT2,
        ERROR
    }
}
