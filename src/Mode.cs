/*
 * Declares the five named modes that other parts of the program share.
 */
namespace Rise
{
    public enum Mode { Work, Due, Break, Meeting, Away }
}
