/*
 * Numbers five summary fields from 0 to 4: Author, Comments, Keywords, Subject and Title.
 */
namespace BusinessLayer.Common
{
    public enum SummaryId
    {
        Author = 0,
        Comments,
        Keywords,
        Subject,
        Title,
    }
}
