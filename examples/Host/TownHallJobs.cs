// J19: the Town Hall and its recruit window, run from the host on made-up game data.
partial class Program
{
    static void RunTownHallJobs()
    {
    }
}
