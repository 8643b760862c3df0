namespace CatChecker.Library.Log
{
    /// <summary>
    /// Protokolliert Fehlermeldungen einer Klasse.
    /// </summary>
    public interface ILogger
    {
        void error(string message);
    }//end interface ILogger
}//end namespace CatChecker.Library.Log
