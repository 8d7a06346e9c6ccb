using BLL.Security;

namespace BLL.Process
{
    /// <summary>
    /// The file functions under the names the upload page uses.
    /// </summary>
    public enum FunctionalTaskType
    {
        UploadFile = FunctionalPermission.UploadFile,
        AddPictureInOtherParts = FunctionalPermission.Pictures,
        PhotosPicture = FunctionalPermission.Pictures
    }
}
