/*
 * Stages of document recognition: Processing zero, ResultPending one, SavingResult two.
 */
namespace Storage.Server.Contracts.UserTasks.RecognitionDocument
{
    public enum RecognitionStage
    {
        Processing = 0,
        ResultPending = 1,
        SavingResult = 2
    }
}
