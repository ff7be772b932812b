/*
 * Carries one settable text message, Msg, and has no behavior.
 */
namespace Models
{
    public class Success
    {
        public string Msg { get; set; }
    }
}
