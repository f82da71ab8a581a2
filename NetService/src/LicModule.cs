/*
 * Holds one module's license record (a name, an integer expiry and a core count) and fills it
 * either by parsing a space-separated line or by copying another record. SetModule parses strictly
 * and lets exceptions escape. setModule makes sure a per-month log folder exists, appends the
 * cleaned line to that day's log, parses it, and on any error logs the exception and returns
 * false. The getters return whatever the last parse or copy left in the fields.
 */
using System;
using System.IO;

public class LicModule
{
    private string _moduleName;
    private int _expiredDate;
    private int _totalCores;

    /// <summary>
    /// LicModule 클래스의 새 인스턴스를 초기화합니다.
    /// </summary>
    public LicModule()
    {
        // The name is not set here, so ModuleName returns null on a fresh instance until a parse
        // or copy assigns it.
        _expiredDate = 0;
        _totalCores = 0;
    }

    /// <summary>
    /// LicModule 클래스의 소멸자입니다.
    /// </summary>
    ~LicModule()
    {
    }

    /// <summary>
    /// info 문자열을 파싱하여 모듈 정보를 설정합니다.
    /// info 형식: "<ModuleName> <ExpiredDate> <TotalCores>"
    /// </summary>
    /// <param name="info">모듈 정보가 담긴 문자열</param>
    public void SetModule(string info)
    {
        // 간단한 구분자(공백)를 기준으로 파싱
        string[] parts = info.Split(' ');
        // Tokens beyond the third are ignored. Two spaces in a row yield an empty token, which
        // int.Parse rejects with FormatException after _moduleName has already been replaced.
        if (parts.Length >= 3)
        {
            _moduleName = parts[0];
            _expiredDate = int.Parse(parts[1]);
            _totalCores = int.Parse(parts[2]);
        }
        else
        {
            throw new ArgumentException("info 문자열 형식이 잘못되었습니다.");
        }
    }

    /// <summary>
    /// 다른 LicModule 객체의 값을 현재 객체에 복사합니다.
    /// </summary>
    /// <param name="other">복사할 대상 LicModule 객체</param>
    public void CopyFrom(LicModule other)
    {
        if (other == null)
        {
            throw new ArgumentNullException(nameof(other));
        }
        // The copy is field by field, so a copy from the same instance leaves it unchanged.
        this._moduleName = other._moduleName;
        this._expiredDate = other._expiredDate;
        this._totalCores = other._totalCores;
    }

    /// <summary>
    /// 모듈 이름을 반환합니다.
    /// </summary>
    /// <returns>모듈 이름</returns>
    public string ModuleName()
    {
        return _moduleName;
    }

    /// <summary>
    /// info 문자열을 파싱하여 모듈 정보를 설정합니다.
    /// info 형식: "<ModuleName> <ExpiredDate> <TotalCores>"
    /// 
    /// 만료일(ExpiredDate)은 "YYYYMMDD" 형식의 정수로 전달됩니다.
    /// 
    /// 로그 파일은 "c:\AFDEX\LicenseManager\Log\Year(YYYY)\Month(MM)\Day(DD).log" 경로로 저장됩니다.
    /// </summary>
    /// <param name="info">모듈 정보가 담긴 문자열</param>
    /// <returns>파싱 성공 시 true, 실패 시 false</returns>
    public bool setModule(string info)
    {
        // --- 로그 파일 경로 설정 ---
        // Log 폴더를 항상 기존의 하드코딩된 경로로 시작하도록 고정합니다.
        string baseLogDir = @"c:\AFDEX\LicenseManager";
        // Folders are split by year, then month, and the file below is named by day of month, so
        // each day gets its own log.
        string logDir = Path.Combine(baseLogDir, "Log", DateTime.Now.ToString("yyyy"), DateTime.Now.ToString("MM"));
        string logFile = Path.Combine(logDir, string.Format("{0:dd}.log", DateTime.Now));

        DirectoryInfo di = new DirectoryInfo(logDir);
        try
        {
            // The folder must exist before the AppendAllText calls below, because appending does
            // not create missing directories.
            if (!di.Exists)
            {
                di.Create();
            }

            // 만약 info가 null 또는 빈 문자열이면 예외 발생.
            if (string.IsNullOrWhiteSpace(info))
                throw new ArgumentException("info cannot be null or empty");

            // 입력받은 info 정리: 널 문자(\0)와 폼 피드(\f) 제거
            string cleanedInfo = info.Replace("\0", "").Replace("\f", "");

            // 정리한 입력 값을 로그 파일에 기록
            File.AppendAllText(logFile, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}\n", DateTime.Now, cleanedInfo));

            // 간단한 구분자(공백)를 기준으로 파싱
            string[] parts = cleanedInfo.Split(' ');
            // Only the token count is checked, so tabs or other whitespace are not treated as
            // separators.
            if (parts.Length < 3)
                throw new FormatException("info format is invalid. Expected format: <ModuleName> <ExpiredDate> <TotalCores>");

            _moduleName = parts[0];

            // ExpiredDate는 "YYYYMMDD" 문자열을 파싱.
            if (!int.TryParse(parts[1], out _expiredDate))
                throw new FormatException("ExpiredDate is not a valid integer");

            // When TryParse fails it writes 0 into its field, so a failed call can leave a new
            // name alongside zeroed numbers.
            if (!int.TryParse(parts[2], out _totalCores))
                throw new FormatException("TotalCores is not a valid integer");
        }
        catch (FormatException fe)
        {
            // 에러 상세정보를 로그 파일에 기록
            File.AppendAllText(logFile, string.Format("[EXCEPTION] {0:yyyy-MM-dd HH:mm:ss} {1} - {2}\n", DateTime.Now, fe.Message, info));
            return false;
        }
        catch (ArgumentException ae)
        {
            // Reached from the null or whitespace check, and in that case no field has been
            // changed.
            File.AppendAllText(logFile, string.Format("[UNEXPECTED] {0:yyyy-MM-dd HH:mm:ss} {1} - {2}\n", DateTime.Now, ae.Message, info));
            return false;
        }
        catch (Exception ex)
        {
            File.AppendAllText(logFile, string.Format("[UNEXPECTED] {0:yyyy-MM-dd HH:mm:ss} {1} - {2}\n", DateTime.Now, ex.Message, info));
            return false;
        }
        // This is reached only when all three fields were taken from this line.
        return true;
    }

    /// <summary>
    /// 만료일을 정수 형식으로 반환합니다.
    /// 예: "20250130"인 경우 20250130을 반환합니다.
    /// </summary>
    /// <returns>만료일 (정수)</returns>
    public int ExpiredDate()
    {
        return _expiredDate;
    }

    /// <summary>
    /// 총 사용 가능한 코어 수를 반환합니다.
    /// </summary>
    /// <returns>총 코어 수</returns>
    public int TotalCores()
    {
        return _totalCores;
    }
}
