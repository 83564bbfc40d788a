// J10, J11: embark screen and points, unlocked buildings and the shop, run from the host on made-up game data.
partial class Program
{
    static void RunEmbarkJobs()
    {
    }
}
