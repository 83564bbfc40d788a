// J4-J9, J13-J15: the game's numbers, run from the host on made-up game data.
partial class Program
{
    static void RunNumberJobs()
    {
    }
}
