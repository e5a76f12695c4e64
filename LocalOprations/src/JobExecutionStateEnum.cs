/*
 * Job execution states; Ready is zero, the rest count up from it.
 */
using CommonApi;

namespace LocalOprations
{
    public enum JobExecutionStateEnum
    {
        Ready=0,
        Scheduled,
        Active,
        Paused,
        Stopped,
        Failed,
        Completed,
        killed
    }
}
