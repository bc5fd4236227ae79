/*
 * Numbered school locations, with zero reserved for no location.
 */
namespace Sytedex.Core
{
    public enum SchoolLocationId
    {
        None = 0,
        SchoolEntrance = 1,
        Hallway = 2,
        Classroom = 3,
        CounselorOffice = 4
    }
}
