// J22, J23: recipe and ingredient switch, run from the host on made-up game data.
partial class Program
{
    static void RunRecipeSwitchJobs()
    {
    }
}
