/*
 * Holds the study keys carried by a study-lock notification.
 */
namespace RisServices.Models
{
    public class OverrideStudyLocks
    {
        public long[] StudyKeys { get; set; }
    }
}
