namespace Obrotro.ManagerReference
{
    // The kinds of manager that the Controller adds for a session.
    public enum ManagerCategory
    {
        USB,
        WC,
        Input,
    }
}
