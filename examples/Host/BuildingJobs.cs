// J12, J16, J17: free upgrades and rainpunk, defeats leave no trace, spawner drag placing, run from the host on made-up game data.
partial class Program
{
    static void RunBuildingJobs()
    {
    }
}
