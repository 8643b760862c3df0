using System;

namespace CatChecker.Library.Log
{
    /// <summary>
    /// Liefert den Logger einer Klasse: writes each message with the class name to standard error.
    /// </summary>
    public static class LoggerFactory
    {
        public static ILogger getInstance(Type type)
        {
            return new StdErrLogger(type.Name);
        }//end method getInstance

        private class StdErrLogger : ILogger
        {
            private readonly string s_name;

            public StdErrLogger(string name)
            {
                s_name = name;
            }//end constructor

            public void error(string message)
            {
                Console.Error.WriteLine(s_name + " ERROR: " + message);
            }//end method error
        }//end class StdErrLogger
    }//end class LoggerFactory
}//end namespace CatChecker.Library.Log
