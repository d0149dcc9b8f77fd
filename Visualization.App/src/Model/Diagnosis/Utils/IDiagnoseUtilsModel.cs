/*
 * Declares launchers for a browser, an FTP client and a VNC viewer; localPath may be omitted.
 */
using System;

namespace Visualization.App.Model.Diagnosis.Utils;

interface IDiagnoseUtilsModel {
    void StartDefaultBrowser(Uri webInterface);
    void StartFTPClient(string pathToFilezilla, string targetFtpServer, string? localPath = null);
    void StartVNCViewer(string pathToVNC, string host);
}
