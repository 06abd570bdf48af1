namespace ValtaRo.Models
{
    /// <summary>
    /// Response codes from the terminal, numbered like TransctionStatusEn 0 to 3.
    /// </summary>
    public enum CodePosResponseEn
    {
        NotSuccess     = 0,        // Транзакция не успешна
        InProgress     = 1,        // Транзакция еще выполняется
        Success        = 2,        // Транзакция выполнена успешно
        Busy           = 3,        // Устройство занято
    }
}
