/*
 * Links HideUnterlagen to CopyToAbgabe: hiding counts only while copying is on, and Angleichen
 * clears the hide flag when it is set without copying.
 */
namespace SharedLibrary
{
    public static class UnterlagenRegel
    {
        public static bool IstAusgeblendet(IExam exam)
        {
            return exam != null && exam.CopyToAbgabe && exam.HideUnterlagen;
        }

        public static bool Angleichen(IExam exam)
        {
            // Example: with CopyToAbgabe false and HideUnterlagen true, the flag is cleared and
            // the method returns true; a null exam returns false.
            if (exam == null || exam.CopyToAbgabe || !exam.HideUnterlagen)
            {
                return false;
            }
            exam.HideUnterlagen = false;
            return true;
        }
    }
}
