namespace iDoctorFTPHelper
{
    // The action codes of an action file's lines, as the usage text in Main lists them.
    enum FTPAction
    {
        DownloadFile = 0,
        UploadFile = 1,
        ValidateConnection = 2,
        RunScript = 3,
        GetListing = 4,
        ChangeDirectory = 5,
        Execute = 6,
        Exit = 99
    }
}
