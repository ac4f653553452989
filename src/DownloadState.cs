namespace TalismanClient;

/// <summary>Um pacote do download; o Index/Count são os números que aparecem na tela que o
///  jogador lê.</summary>
internal readonly record struct DownloadState(string Pak, int Index, int Count, long Done, long Total, double BytesPerSec);
