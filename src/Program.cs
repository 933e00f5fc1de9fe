/*
 * Runs a polling converter over the work directory named by the single argument. A background
 * thread picks up *.request files, reads the source file each one names, and writes a plain-text
 * or HTML version beside it, then deletes both the request and the source. For HTML, embedded
 * base64 images are saved into a sibling ".files" folder. Main waits only on a second thread that
 * polls RTFConvert.lock every three seconds. When that lock opens exclusively or is absent, Main
 * returns and the background converter ends with the process.
 */
using System;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using RtfPipe;

class Program
{
    /// <summary>
    /// Set once in Main before either thread starts; both threads only read it.
    /// </summary>
    static string workDir;

    static void Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.WriteLine("Usage: rtf2html.exe WorkDir");
            Environment.ExitCode = 1;
            return;
        }

        workDir = args[0];

        // 启动监视线程
        Thread monitorThread = new Thread(MonitorFileThread);
        monitorThread.IsBackground = true;
        monitorThread.Start();

        // 启动RTFConvert.lock存在的检查线程
        Thread checkLockThread = new Thread(CheckLockFileThread);
        checkLockThread.IsBackground = true;
        checkLockThread.Start();
        // Only the lock checker is joined; the monitor is a background thread, so it is torn down
        // when Main returns, even mid-conversion.
        checkLockThread.Join();
    }

    /// <summary>
    /// A plain string scan, not a JSON parser: it finds "key": and returns the text between the
    /// next two double quotes. For example, {"fileName":"a.rtf"} with key fileName gives a.rtf. A
    /// missing key gives "", and a value ends at its first quote.
    /// </summary>
    static string GetJsonValue(string json, string key)
    {
        key = "\"" + key + "\":";
        int keyIndex = json.IndexOf(key);
        if (keyIndex == -1) return "";
        int valueStart = json.IndexOf('"', keyIndex + key.Length) + 1;
        int valueEnd = json.IndexOf('"', valueStart);
        return json.Substring(valueStart, valueEnd - valueStart);
    }

    static void MonitorFileThread()
    {
        int sleepTime = 500; // 500毫秒的检查间隔
        string requestFilePattern = "*.request";
        int skippedCount = 0; // 跳过的次数，使等待中的请求不阻塞其后的请求

        while (true)
        {
            try
            {
                // 查找.request文件
                string[] requestFiles = Directory.GetFiles(workDir, requestFilePattern);
                if (requestFiles.Length == 0)
                {
                    Thread.Sleep(sleepTime);
                    continue;
                }

                // The rotating index passes over requests that keep failing. For example, with 3
                // files and skippedCount 4, index 1 is taken.
                string requestFilePath = requestFiles[skippedCount % requestFiles.Length]; // 取.request文件，越过等待中的请求
                string requestContent = "";

                // 读取.request文件内容（独占锁定）
                using (FileStream fs = new FileStream(requestFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
                using (StreamReader reader = new StreamReader(fs))
                {
                    // The open above uses FileShare.None, so it throws IOException while another
                    // process holds the request; that lands in the skip branch.
                    requestContent = reader.ReadToEnd();
                }

                // 解析.request文件中的JSON内容
                string fileName = GetJsonValue(requestContent, "fileName");
                string targetFormat = GetJsonValue(requestContent, "targetFormat");

                // fileName is used as written, so a relative path resolves against the current
                // directory, not workDir. All outputs are derived from it.
                string rtfContent = File.ReadAllText(fileName);
                string outputFilePath;
                // Only "text" in any case gives plain text; any other value, including "" from a
                // missing key, gives HTML.
                if (string.Equals(targetFormat, "text", StringComparison.OrdinalIgnoreCase))
                {
                    outputFilePath = Path.ChangeExtension(fileName, ".txt");
                    RichTextBox rtb = new RichTextBox();
                    rtb.Rtf = rtfContent;
                    string text = rtb.Text;
                    rtb.Dispose();
                    File.WriteAllText(outputFilePath, text, System.Text.Encoding.UTF8);
                }
                else
                {
                    outputFilePath = Path.ChangeExtension(fileName, ".html");
                    // For example, C:\w\doc.rtf gives C:\w\doc.files, which
                    // ProcessBase64ImagesToFiles rebuilds as its image folder.
                    string htmlSubDirectory = Path.ChangeExtension(fileName, ".files");
                    string html = Rtf.ToHtml(rtfContent);
                    html = ProcessBase64ImagesToFiles(html, htmlSubDirectory);
                    File.WriteAllText(outputFilePath, html, System.Text.Encoding.UTF8);
                    // The check runs after extraction, so the marker is written when any img tag
                    // remains, rewritten or still base64.
                    if (html.IndexOf("<img", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        string summaryFilePath = Path.ChangeExtension(fileName, ".summary");
                        string summaryContent = "{\"hasImg\":true}";
                        File.WriteAllText(summaryFilePath, summaryContent, System.Text.Encoding.UTF8);
                    }
                }

                // 删除.request文件
                File.Delete(requestFilePath);

                // 删除输入文件
                File.Delete(fileName);
            }
            catch (IOException)
            {
                // 文件不存在或被锁定，跳过本次循环，下次取下一个.request文件
                skippedCount++;
            }
            catch (Exception ex)
            {
                // 此时还没有正常写出输出文件.html/.txt这样的文件，
                // 我们需要在工作目录下生成一个.log文件
                string logFilePath = Path.Combine(workDir, "error.log");
                // Overwrites error.log; Environment.Exit ends the process even though Main is
                // still blocked in Join.
                File.WriteAllText(logFilePath, "Error processing file: " + ex.Message);
                Environment.Exit(1);
            }

            // 延迟一段时间
            Thread.Sleep(sleepTime);
        }
    }

    /// <summary>
    /// The folder is rebuilt from htmlPath: doc.files gives name doc, then doc.files again. Images
    /// are saved as image1, image2 and so on, overwriting same-named files.
    /// </summary>
    static string ProcessBase64ImagesToFiles(string html, string htmlPath)
    {
        // 获取目标文件的路径和名称
        string fullPath = Path.GetFullPath(htmlPath);
        string directory = Path.GetDirectoryName(fullPath);
        string name = Path.GetFileNameWithoutExtension(htmlPath);

        // 创建图片子目录
        string imagesSubdirectory = directory + "\\" + name + ".files";
        // Created even when the HTML has no images.
        Directory.CreateDirectory(imagesSubdirectory);  // 确保目录存在

        // 子目录的相对路径部分（在 html 文件所在目录下的目录）
        string subdirectoryRelativePath = name + ".files";

        // 按照 image{number}.{extension} 的格式保存图片
        Regex regex = new Regex(@"src=""data:image/(png|jpeg|jpg|gif);base64,([^""]+)""", RegexOptions.IgnoreCase);
        // The closure shares this counter, and Replace calls the evaluator in match order.
        int index = 1;

        // 对 html 中的图片资源进行替换
        string updatedHtml = regex.Replace(html, match =>
        {
            try
            {
                // 提取扩展名和 Base64 数据
                string extension = match.Groups[1].Value.ToLower();
                // ToLower first, because the pattern is case-insensitive and would otherwise miss
                // "JPEG".
                if (extension == "jpeg") extension = "jpg"; // 将 jpeg 转为 jpg
                string base64Data = match.Groups[2].Value;

                // 解码 Base64 数据
                byte[] imageData = Convert.FromBase64String(base64Data);

                // 生成图片名称
                string imageFileName = $"image{index}.{extension}";
                index++;

                // 图片组合的物理路径
                string imagePath = Path.Combine(imagesSubdirectory, imageFileName);

                // 保存图片
                File.WriteAllBytes(imagePath, imageData);

                // 生成相对路径，确保子目录路径也正确
                return $"src=\"{subdirectoryRelativePath}/{imageFileName}\"";
            }
            catch
            {
                // A failed decode keeps the data URI and does not advance index; a failed write
                // after index++ leaves a gap in numbering.
                return match.Value; // 解码失败时保持原始数据
            }
        });

        return updatedHtml;
    }

    static void CheckLockFileThread()
    {
        // Joined with a backslash, so the path assumes Windows separators.
        string lockFilePath = workDir + "\\RTFConvert.lock";

        // Stops waiting only when the file opens exclusively or is missing. Any other failure,
        // including access denied, keeps waiting.
        while (true)
        {
            try
            {
                // 尝试以独占方式打开文件，成功说明锁已释放
                using (File.Open(lockFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                }

                // 文件未被锁定，退出线程
                break;
            }
            catch (FileNotFoundException)
            {
                // 文件不存在，退出线程
                break;
            }
            catch (DirectoryNotFoundException)
            {
                // A missing work directory also ends the wait, so Main returns almost at once.
                break;
            }
            catch (IOException)
            {
                // 文件被锁定或无法访问，继续循环
            }
            catch (Exception)
            {
                // 其他错误，继续循环
            }

            // 休眠3秒
            Thread.Sleep(3000);
        }
    }
}
