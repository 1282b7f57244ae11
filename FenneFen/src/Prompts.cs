/*
 * Holds one process-wide flag per backup source type, all false until other code sets them.
 */
namespace FenneFen { 
    public class Prompts{
        public Prompts() { }
        public static bool SQLServer = false;
        public static bool BMR = false;
        public static bool EXCHANGE_MAILBOX = false;
        public static bool FLAT_FILES = false;
        public static bool VMWare = false;
        public static bool PostgreSQL = false;
        public static bool MySQL = false;
        public static bool HyperV = false;
    }
}
