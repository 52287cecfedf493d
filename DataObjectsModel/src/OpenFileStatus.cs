/*
 * Lists the states of an opened file with implicit numbers from Ready 0 to
 * OpenForEditingNoParentProcess 13. OpenFile stores these as ints, so reordering members changes
 * the meaning of stored values.
 */
namespace DataObjects.Model
{
    public static class OpenFileStatus
    {
        public enum Status
        {
            Ready,
            BereavedWhilstEditing,
            BereavedWhilstViewing,
            OpenForViewing,
            OpenForViewingAssetMissing,
            OpenForEditing,
            OpenForEditingMissingAsset,
            ViewingClosed,
            EditingClosed,
            EditingUploadToServer,
            CloseError,
            Finished,
            OpenForViewingNoParentProcess,
            OpenForEditingNoParentProcess
        }
    }
}
