// J21: super copy, run from the host on made-up game data.
partial class Program
{
    static void RunSuperCopyJobs()
    {
    }
}
