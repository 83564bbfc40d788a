// J2, J3, J18, J24: custom cornerstones, game start, building flags, corrupted modded save, run from the host on made-up game data.
partial class Program
{
    static void RunStartJobs()
    {
    }
}
