/*
 * Maps a file name or extension to a MIME type string through a fixed switch table. Anything the
 * table does not list gets a single fallback type, so the result is never empty.
 */
namespace IxriLia.Advanced
{
    internal class MimeTypes
    {
        public static string GetMimeType(string extension)
        {
            var mime = string.Empty;
            // Takes the text after the last dot, so "report.PDF" gives "PDF". A bare "pdf" with no
            // dot gives the whole string, since LastIndexOf returns -1 and -1+1 is 0. A null
            // argument throws here.
            string suffix = extension.Substring(extension.LastIndexOf(".")+1);
            // Lower-casing and trimming let an input such as " JPG " match the jpg case.
            switch (suffix.ToLower().Trim())
            {
                case "doc": mime = "application/msword"; break;
                case "dot": mime = "application/msword"; break;
                case "bin": mime = "application/octet-stream"; break;
                case "exe": mime = "application/octet-stream"; break;
                case "com": mime = "application/octet-stream"; break;
                case "dll": mime = "application/octet-stream"; break;
                case "class": mime = "application/octet-stream"; break;
                case "pdf": mime = "application/pdf"; break;
                case "php": mime = "application/x-httpd-php"; break;
                case "phtml": mime = "application/x-httpd-php"; break;
                case "js": mime = "application/x-javascript"; break;
                case "gif": mime = "image/gif"; break;
                case "jpeg": mime = "image/jpeg"; break;
                case "jpg": mime = "image/jpeg"; break;
                case "tiff": mime = "image/tiff"; break;
                case "tif": mime = "image/tiff"; break;
                case "xml": mime = "text/xml"; break;
                case "css": mime = "text/css"; break;
                case "txt": mime = "text/plain"; break;
                case "rtf": mime = "text/rtf"; break;
                // Any suffix not listed, including the empty one from a name ending in a dot, gets
                // multipart/form-data.
                default: mime = "multipart/form-data"; break;
            }
            return mime;
        }

    }
}
