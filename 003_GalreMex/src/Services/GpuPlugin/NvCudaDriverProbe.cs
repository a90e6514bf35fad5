/*
 * Asks the NVIDIA driver through nvcuda for the CUDA version it supports and for the highest
 * compute-capability major among visible devices. Each value is computed once per instance and
 * then cached. Both lookups share one lock but have separate flags. A null result is cached as
 * well, so a missing driver or a failed call is not retried. The driver-version query can be
 * replaced through the internal constructor; the compute-capability query always calls nvcuda.
 */
using System.Runtime.InteropServices;

namespace GalreMex.Services.GpuPlugin;

/// <summary>
/// NVIDIA ドライバが nvcuda.dll 経由でサポートする CUDA バージョンを問い合わせ、結果をキャッシュするプローブ。
/// <para><c>cuDriverGetVersion</c> は CUDA ランタイムに依存しない（NVIDIA ドライバに同梱）ため、
/// NVIDIA ドライバが入っていれば CUDA Toolkit の有無にかかわらず値が取れる。</para>
/// </summary>
public sealed class NvCudaDriverProbe : ICudaDriverProbe, ICudaComputeCapabilityProbe
{
    /// <summary>
    /// The CUDA driver API returns 0 (CUDA_SUCCESS) on success. Any other return code is treated as
    /// failure.
    /// </summary>
    private const int CudaSuccess = 0;

    private readonly Func<int?> _detectDriverVersion;
    private readonly object _lock = new();
    private bool _probed;
    private int? _cached;
    private bool _capabilityProbed;
    private int? _cachedCapabilityMajor;

    // Compute Capability メジャーバージョン属性（CUdevice_attribute の列挙値）
    private const int ComputeCapabilityMajorAttribute = 75;

    /// <summary>nvcuda.dll が無い環境では DllNotFoundException になるため、呼び出し側の try/catch に委ねる。</summary>
    [DllImport("nvcuda", EntryPoint = "cuDriverGetVersion")]
    private static extern int CuDriverGetVersion(out int driverVersion);

    [DllImport("nvcuda", EntryPoint = "cuInit")]
    private static extern int CuInit(uint flags);

    [DllImport("nvcuda", EntryPoint = "cuDeviceGetCount")]
    private static extern int CuDeviceGetCount(out int count);

    [DllImport("nvcuda", EntryPoint = "cuDeviceGetAttribute")]
    private static extern int CuDeviceGetAttribute(out int value, int attribute, int device);

    /// <summary><c>nvcuda.dll</c> を用いて実際にドライバ問い合わせを行う既定値。</summary>
    public NvCudaDriverProbe()
        : this(Probe)
    {
    }

    /// <summary>テスト用: ドライバ問い合わせ処理を差し替える。</summary>
    internal NvCudaDriverProbe(Func<int?> detectDriverVersion)
    {
        // Assigned once here and then invoked at most once, by TryGetDriverCudaVersion.
        _detectDriverVersion = detectDriverVersion ?? throw new ArgumentNullException(nameof(detectDriverVersion));
    }

    /// <inheritdoc />
    public int? TryGetDriverCudaVersion()
    {
        // The lock makes concurrent first callers wait, so detection runs only once.
        lock (_lock)
        {
            if (_probed)
            {
                return _cached;
            }

            // The flag is set before detection. A detector that throws is therefore not called
            // again, and later calls return the null _cached.
            _probed = true;
            _cached = _detectDriverVersion();
            return _cached;
        }
    }

    /// <inheritdoc />
    public int? TryGetMaxComputeCapabilityMajor()
    {
        lock (_lock)
        {
            if (_capabilityProbed)
            {
                return _cachedCapabilityMajor;
            }

            _capabilityProbed = true;
            _cachedCapabilityMajor = ProbeComputeCapability();
            return _cachedCapabilityMajor;
        }
    }

    private static int? ProbeComputeCapability()
    {
        try
        {
            // cuInit must succeed before any device query. Short-circuit evaluation reads count
            // only after a successful call, and zero devices gives null.
            if (CuInit(0) != CudaSuccess || CuDeviceGetCount(out int count) != CudaSuccess || count <= 0)
            {
                return null;
            }

            int? max = null;
            for (int i = 0; i < count; i++)
            {
                // One failing device makes the whole result null, even if earlier devices already
                // returned values.
                if (CuDeviceGetAttribute(out int major, ComputeCapabilityMajorAttribute, i) != CudaSuccess)
                {
                    return null;
                }

                // Keeps the running maximum. For example, devices with majors 7, 8 and 6 give 8.
                max = max is { } current ? Math.Max(current, major) : major;
            }

            return max;
        }
        catch (Exception ex)
        {
            // Catches load failures such as DllNotFoundException when nvcuda is absent, and logs
            // only the exception type.
            Serilog.Log.Information("[CudaDriverProbe] Compute Capability を取得できません ({ExceptionType})", ex.GetType().Name);
            return null;
        }
    }

    private static int? Probe()
    {
        try
        {
            int rc = CuDriverGetVersion(out int version);
            if (rc != CudaSuccess)
            {
                Serilog.Log.Information("[CudaDriverProbe] cuDriverGetVersion が失敗しました: rc={ResultCode}", rc);
                return null;
            }

            Serilog.Log.Information("[CudaDriverProbe] NVIDIA ドライバがサポートする CUDA: {Version} (raw={Raw})", CudaDriverRequirement.Format(version), version);
            // Returns the raw driver value; the formatted form is used only for the log line.
            return version;
        }
        catch (Exception ex)
        {
            Serilog.Log.Information("[CudaDriverProbe] nvcuda.dll を読み込めません ({ExceptionType})。NVIDIA ドライバ未インストールとみなします。", ex.GetType().Name);
            return null;
        }
    }
}
