using System;

namespace TalkRemind_WPF.Services;

/// <summary>파일 저장소가 사용자별 용량 한도를 넘어 업로드를 거절했을 때 (R2UploadService.UploadAsync).</summary>
public class StorageQuotaExceededException : Exception
{
    public StorageQuotaExceededException(string message) : base(message) { }
}
