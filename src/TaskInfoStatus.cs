/*
 * Task record states; a machine sync sets Running, then Completed or Failed.
 */
namespace RenlaRel
{
    enum TaskInfoStatus
    {
        Pending = 0,
        Running = 1,
        Completed = 2,
        Failed = 3,
    }
}
