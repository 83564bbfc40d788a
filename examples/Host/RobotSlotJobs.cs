// J20: the robot slot of the races menu, run from the host on made-up game data.
partial class Program
{
    static void RunRobotSlotJobs()
    {
    }
}
