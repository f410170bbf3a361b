partial class BackupApp
{
}
