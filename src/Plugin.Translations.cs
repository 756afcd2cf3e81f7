/*
 * Static lookup data shared by every Plugin instance: three dictionaries that map a whole Korean
 * string to English, Japanese or Simplified Chinese text, three ordered arrays of
 * Korean-to-translation pairs held apart from those dictionaries, twelve panel colours and one
 * frame marker. Every field is static and filled by its initialiser when the type is initialised,
 * so the tables are in place before any code reads them. Apart from the int, each field is
 * readonly, which fixes the reference but not a dictionary's contents. The dictionaries use the
 * default string comparer, which is ordinal and case-sensitive, so a key must reproduce its Korean
 * source exactly, spacing and punctuation included.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LethalTubeTV
{
    public sealed partial class Plugin : MonoBehaviour
    {
        /// <summary>
        /// Holds a frame number and, unlike every other field here, is not readonly; being static,
        /// one value is shared by all instances. If it is compared against Unity's frame count,
        /// which starts at zero, the initial -1 lies below every real frame.
        /// </summary>
        static int _suppressQuickMenuThroughFrame = -1;

        /// <summary>
        /// Whole-string English table. The entries use index-initialiser syntax, so each is
        /// assigned through the indexer and a repeated key would not throw at type initialisation;
        /// the later line would silently replace the earlier one. Two Korean keys, "준비 완료" and
        /// "준비됨", both yield "Ready", and the two "…준비가 완료되었습니다. TV / 붐박스 / 크루저…" keys yield one
        /// identical sentence, so distinct originals can share a translation. Unlike the Japanese
        /// and Chinese tables, it has no panel labels such as "재생 목록" or "삭제", and no "미리 받기 실패".
        /// </summary>
        static readonly Dictionary<string, string> StatusEnglish = new Dictionary<string, string>
        {
            ["준비 완료"] = "Ready",
            ["재생 완료"] = "Played",
            ["미리 받기 대기"] = "Waiting to preload",
            ["미리 받는 중..."] = "Preloading...",
            ["미리 받기 완료"] = "Preloaded",
            ["제목을 불러오는 중..."] = "Loading title...",
            ["YouTube 링크를 입력해 주세요."] = "Enter a YouTube link.",
            ["필수 도구 확인 중..."] = "Checking required tools...",
            ["필수 도구 준비 완료!"] = "Required tools are ready!",
            ["yt-dlp 다운로드 준비 중..."] = "Preparing yt-dlp download...",
            ["Deno 다운로드 준비 중..."] = "Preparing Deno download...",
            ["Deno 압축 푸는 중..."] = "Extracting Deno...",
            ["ffmpeg 다운로드 준비 중..."] = "Preparing ffmpeg download...",
            ["ffmpeg 압축 푸는 중..."] = "Extracting ffmpeg...",
            ["yt-dlp 다운로드 완료"] = "yt-dlp downloaded",
            ["Deno 다운로드 완료"] = "Deno downloaded",
            ["ffmpeg 다운로드 완료"] = "ffmpeg downloaded",
            ["1/3 YouTube 영상/오디오 받는 중..."] = "1/3 Downloading YouTube video/audio...",
            ["1/4 호환 영상 스트림 받는 중..."] = "1/4 Downloading compatible video stream...",
            ["2/4 YouTube 오디오 스트림 받는 중..."] = "2/4 Downloading YouTube audio...",
            ["3/4 TV용 MP4 만드는 중..."] = "3/4 Preparing TV MP4...",
            ["2/3 붐박스/크루저용 오디오 만드는 중..."] = "2/3 Preparing boombox/cruiser audio...",
            ["4/4 붐박스/크루저용 오디오 만드는 중..."] = "4/4 Preparing boombox/cruiser audio...",
            ["3/3 재생 준비 완료!"] = "3/3 Ready to play!",
            ["필수 도구를 찾지 못했습니다."] = "Required tools were not found.",
            ["yt-dlp.exe가 아직 준비되지 않았습니다. 자동 설치가 끝날 때까지 잠시 기다려 주세요."] = "yt-dlp is not ready. Automatic setup is in progress.",
            ["deno.exe가 아직 준비되지 않았습니다. 자동 설치가 끝날 때까지 잠시 기다려 주세요."] = "Deno is not ready. Automatic setup is in progress.",
            ["ffmpeg.exe가 아직 준비되지 않았습니다. 자동 설치가 끝날 때까지 잠시 기다려 주세요."] = "ffmpeg is not ready. Automatic setup is in progress.",
            ["링크 형식이 이상해."] = "Invalid link format.",
            ["http/https 링크만 지원해."] = "Only HTTP/HTTPS links are supported.",
            ["v0.1에서는 YouTube 링크만 지원해."] = "Only YouTube links are supported.",
            ["준비됨"] = "Ready",
            ["YouTube 링크를 붙여넣고 재생 시작을 눌러줘."] = "Paste a YouTube link, then select Add / Play.",
            ["필수 도구 준비 완료 · YouTube 링크를 입력해 주세요."] = "Tools are ready. Paste a YouTube URL.",
            ["멀티 동기화 연결됨 · 방장 재생 상태를 따라가는 중"] = "Connected to multiplayer sync. Following host playback.",
            ["방장 대기열 비어 있음 · 바닐라 장치 사용 중"] = "The host playlist is empty.",
            ["현재 영상을 준비 중이라 잠시 후 다시 눌러줘."] = "Preparing the current video. Please try again soon.",
            ["캐시가 없어 다시 준비하는 중..."] = "Cache missing. Preparing again...",
            ["셔플할 곡이 2개 이상 필요합니다."] = "Add at least two tracks to shuffle.",
            ["필수 도구를 자동으로 준비 중입니다. 잠시 기다려 주세요."] = "Setting up required tools...",
            ["1/4 YouTube 영상 스트림 받는 중..."] = "1/4 Downloading YouTube stream...",
            ["현재 첫 영상을 준비 중입니다. 준비가 끝난 뒤 넘길 수 있습니다."] = "Preparing first track. Skip will be available shortly.",
            ["대기열에 다음 영상이 없습니다."] = "No next track in the queue.",
            ["미리 받아둔 다음 영상으로 바로 넘어가는 중..."] = "Switching to preloaded next track...",
            ["대기열 없음 · 마지막 영상 반복 재생 중"] = "Queue empty. Replaying the last track.",
            ["오디오 준비 중입니다. 붐박스 또는 크루저에서 재생할 수 있습니다."] = "Audio is loading for boombox and cruiser.",
            ["TV 영상을 준비하지 못했습니다. 붐박스 또는 크루저 오디오는 계속 준비합니다."] = "TV video unavailable. Preparing audio for other devices.",
            ["영상/오디오 재생 준비 중입니다..."] = "Preparing video and audio...",
            ["TV 영상 준비에 실패했습니다. 붐박스 또는 크루저 오디오는 계속 준비합니다."] = "TV video failed. Other audio devices can still play.",
            ["재생 준비가 완료되었습니다. TV / 붐박스 / 크루저 중 켜진 장치에서 재생합니다."] = "Ready to play on any powered TV, boombox or cruiser radio.",
            ["영상 준비가 완료되었습니다. TV / 붐박스 / 크루저 중 켜진 장치에서 재생합니다."] = "Ready to play on any powered TV, boombox or cruiser radio.",
            ["재생 중"] = "Playing",
            ["새 게임 세션 대기 중"] = "Waiting for a new game session",
            ["YouTube 재생 정지됨 · 대기열 비움"] = "YouTube stopped. Queue cleared.",
            ["TV 영상 재생에 문제가 발생했습니다. 붐박스/크루저 오디오는 계속 재생합니다."] = "TV video error. Boombox/cruiser audio can continue.",
            ["현재 동기화 영상 다운로드에 실패했습니다. 15초 뒤 자동으로 다시 시도합니다."] = "Failed to download the synced track. Retrying in 15 seconds.",
            ["방장에게 YouTube 링크를 보냈어. 동기화 대기 중..."] = "Sent link to host. Waiting for synchronization...",
            ["방장과 멀티 동기화 연결을 기다리는 중입니다."] = "Waiting for host multiplayer sync...",
            ["방장에게 다음 영상으로 넘기기를 요청했습니다."] = "Requested next track from host.",
            ["방장에게 음악 종료 / 대기열 비우기를 요청했습니다."] = "Requested playback stop and queue clear from host.",
            ["방장에게 전체 재생목록 셔플을 요청했습니다."] = "Requested playlist shuffle from host.",
            ["방장에게 이전 곡 다시 재생을 요청했습니다."] = "Requested replay from host.",
            ["방장에게 재생 기록 삭제를 요청했습니다."] = "Requested history removal from host.",
            ["방장에게 대기열 삭제를 요청했습니다."] = "Requested queue removal from host.",
            ["다음 영상 미리 받기에 실패했습니다. 현재 영상은 계속 재생됩니다."] = "Next-track preload failed. Current playback will continue.",
            ["다음 영상 미리 받기에 실패하여 다음 대기열을 확인합니다."] = "Next-track preload failed. Checking the next item.",
            ["방장으로부터 유효하지 않은 YouTube URL을 받아 무시했습니다."] = "Ignored invalid YouTube URL from host.",
            ["유효하지 않은 원격 YouTube URL을 차단했습니다."] = "Blocked an invalid remote YouTube URL."
        };

        /// <summary>
        /// Ordered pairs for English, stored as an array rather than a dictionary, so reading it
        /// front to back visits the entries exactly as written, and a duplicate key would raise no
        /// error. Most keys end in a colon, for example "오류:" → "Error:", or in "..." or a full
        /// stop, and each English value mirrors that ending. The value for "TV, 붐박스 또는 크루저 가까이 가서"
        /// ends mid-sentence with "and press", so it reads correctly only with more text after it.
        /// Here "오류:" sits in the middle of the array, whereas the Japanese and Chinese arrays
        /// place it last.
        /// </summary>
        static readonly KeyValuePair<string, string>[] StatusPrefixEnglish =
        {
            new KeyValuePair<string, string>("yt-dlp 다운로드 중...", "Downloading yt-dlp..."),
            new KeyValuePair<string, string>("Deno 다운로드 중...", "Downloading Deno..."),
            new KeyValuePair<string, string>("ffmpeg 다운로드 중...", "Downloading ffmpeg..."),
            new KeyValuePair<string, string>("영상 다운로드 실패:", "Video download failed:"),
            new KeyValuePair<string, string>("오디오 다운로드 실패:", "Audio download failed:"),
            new KeyValuePair<string, string>("ffmpeg 변환 실패:", "ffmpeg conversion failed:"),
            new KeyValuePair<string, string>("붐박스/크루저용 오디오 변환 실패:", "Device audio conversion failed:"),
            new KeyValuePair<string, string>("미디어 준비 오류:", "Media preparation error:"),
            new KeyValuePair<string, string>("필수 도구 자동 준비에 실패했습니다:", "Automatic tool setup failed:"),
            new KeyValuePair<string, string>("방장과 LethalTubeTV 버전이 달라.", "LethalTubeTV version mismatch with host."),
            new KeyValuePair<string, string>("현재 영상을 준비 중입니다. 새 링크는 대기열에 추가할 수 있습니다.", "Preparing video. You can still add links to the queue."),
            new KeyValuePair<string, string>("현재 영상 재생 중. 새 링크는 다음 영상으로 대기열에 추가돼.", "Now playing. New links go into the queue."),
            new KeyValuePair<string, string>("대기열에 추가했습니다. 백그라운드에서 미리 받아두겠습니다.", "Added to queue. Preloading in background."),
            new KeyValuePair<string, string>("영상 준비가 완료되었습니다.", "Media is ready."),
            new KeyValuePair<string, string>("오류:", "Error:"),
            new KeyValuePair<string, string>("재생 시작 실패:", "Playback failed:"),
            new KeyValuePair<string, string>("재생 기록에서 삭제했습니다:", "Removed from history:"),
            new KeyValuePair<string, string>("대기열에서 삭제했습니다:", "Removed from queue:"),
            new KeyValuePair<string, string>("이전 곡 다시 재생:", "Replaying:"),
            new KeyValuePair<string, string>("다음 영상을 미리 받는 중입니다.", "Preloading the next track."),
            new KeyValuePair<string, string>("다음 영상 미리 받기 마무리 중...", "Finishing next-track preload..."),
            new KeyValuePair<string, string>("TV, 붐박스 또는 크루저 가까이 가서", "Move near a TV, boombox or cruiser and press")
        };
        /// <summary>
        /// Japanese whole-string table, covering both status lines and panel labels such as "재생
        /// 목록", "셔플" and the button captions. Some keys carry glyphs and spacing that must match
        /// exactly: "＋  추가 / 재생" uses a full-width plus followed by two spaces, and "▶", "⏸" and
        /// "●" lead several labels. "TV" maps to itself, so a successful lookup can still leave the
        /// text unchanged. The "15초" key and each of its translations spell the number out as text,
        /// so changing that figure means editing the key and every table's entry together, because
        /// an edited key no longer matches the old entries.
        /// </summary>
        static readonly Dictionary<string, string> JapaneseTexts = new Dictionary<string, string>
        {
            ["재생 완료"] = "再生済み",
            ["준비 완료"] = "準備完了",
            ["미리 받기 대기"] = "事前ダウンロード待機",
            ["미리 받는 중..."] = "事前ダウンロード中...",
            ["미리 받기 완료"] = "事前ダウンロード完了",
            ["미리 받기 실패"] = "事前ダウンロード失敗",
            ["제목을 불러오는 중..."] = "タイトルを取得中...",
            ["YouTube 링크를 입력해 주세요."] = "YouTubeのURLを入力してください。",
            ["필수 도구 확인 중..."] = "必要なツールを確認中...",
            ["필수 도구 준비 완료!"] = "必要なツールの準備が完了しました！",
            ["yt-dlp 다운로드 준비 중..."] = "yt-dlp のダウンロードを準備中...",
            ["Deno 다운로드 준비 중..."] = "Deno のダウンロードを準備中...",
            ["Deno 압축 푸는 중..."] = "Deno を展開中...",
            ["ffmpeg 다운로드 준비 중..."] = "ffmpeg のダウンロードを準備中...",
            ["ffmpeg 압축 푸는 중..."] = "ffmpeg を展開中...",
            ["yt-dlp 다운로드 완료"] = "yt-dlp のダウンロード完了",
            ["Deno 다운로드 완료"] = "Deno のダウンロード完了",
            ["ffmpeg 다운로드 완료"] = "ffmpeg のダウンロード完了",
            ["1/3 YouTube 영상/오디오 받는 중..."] = "1/3 YouTubeの動画/音声をダウンロード中...",
            ["1/4 호환 영상 스트림 받는 중..."] = "1/4 対応動画ストリームをダウンロード中...",
            ["2/4 YouTube 오디오 스트림 받는 중..."] = "2/4 YouTube音声ストリームをダウンロード中...",
            ["3/4 TV용 MP4 만드는 중..."] = "3/4 TV用MP4を作成中...",
            ["2/3 붐박스/크루저용 오디오 만드는 중..."] = "2/3 ラジカセ/クルーザー用の音声を作成中...",
            ["4/4 붐박스/크루저용 오디오 만드는 중..."] = "4/4 ラジカセ/クルーザー用の音声を作成中...",
            ["3/3 재생 준비 완료!"] = "3/3 再生の準備完了！",
            ["필수 도구를 찾지 못했습니다."] = "必要なツールが見つかりません。",
            ["yt-dlp.exe가 아직 준비되지 않았습니다. 자동 설치가 끝날 때까지 잠시 기다려 주세요."] = "yt-dlp の準備ができていません。自動セットアップの完了をお待ちください。",
            ["deno.exe가 아직 준비되지 않았습니다. 자동 설치가 끝날 때까지 잠시 기다려 주세요."] = "Deno の準備ができていません。自動セットアップの完了をお待ちください。",
            ["ffmpeg.exe가 아직 준비되지 않았습니다. 자동 설치가 끝날 때까지 잠시 기다려 주세요."] = "ffmpeg の準備ができていません。自動セットアップの完了をお待ちください。",
            ["링크 형식이 이상해."] = "URLの形式が正しくありません。",
            ["http/https 링크만 지원해."] = "HTTP/HTTPSのURLのみ対応しています。",
            ["v0.1에서는 YouTube 링크만 지원해."] = "YouTubeのURLのみ対応しています。",
            ["준비됨"] = "準備完了",
            ["YouTube 링크를 붙여넣고 재생 시작을 눌러줘."] = "YouTubeのURLを貼り付け、追加/再生を押してください。",
            ["필수 도구 준비 완료 · YouTube 링크를 입력해 주세요."] = "ツールの準備完了。YouTubeのURLを入力してください。",
            ["멀티 동기화 연결됨 · 방장 재생 상태를 따라가는 중"] = "マルチプレイ同期に接続しました。ホストの再生に同期中。",
            ["방장 대기열 비어 있음 · 바닐라 장치 사용 중"] = "ホストの再生リストは空です。",
            ["현재 영상을 준비 중이라 잠시 후 다시 눌러줘."] = "現在の動画を準備中です。少し待ってから再度お試しください。",
            ["캐시가 없어 다시 준비하는 중..."] = "キャッシュがないため再準備中...",
            ["셔플할 곡이 2개 이상 필요합니다."] = "シャッフルには2曲以上必要です。",
            ["필수 도구를 자동으로 준비 중입니다. 잠시 기다려 주세요."] = "必要なツールを自動セットアップ中です...",
            ["1/4 YouTube 영상 스트림 받는 중..."] = "1/4 YouTube動画ストリームをダウンロード中...",
            ["현재 첫 영상을 준비 중입니다. 준비가 끝난 뒤 넘길 수 있습니다."] = "最初の動画を準備中です。完了後にスキップできます。",
            ["대기열에 다음 영상이 없습니다."] = "次の動画はキューにありません。",
            ["미리 받아둔 다음 영상으로 바로 넘어가는 중..."] = "事前ダウンロード済みの次の動画へ切り替え中...",
            ["대기열 없음 · 마지막 영상 반복 재생 중"] = "キューが空です。最後の動画をリピート再生中。",
            ["오디오 준비 중입니다. 붐박스 또는 크루저에서 재생할 수 있습니다."] = "音声を準備中です。ラジカセやクルーザーで再生できます。",
            ["TV 영상을 준비하지 못했습니다. 붐박스 또는 크루저 오디오는 계속 준비합니다."] = "TV動画を準備できませんでした。他の機器用音声は引き続き準備します。",
            ["영상/오디오 재생 준비 중입니다..."] = "動画/音声の再生準備中...",
            ["TV 영상 준비에 실패했습니다. 붐박스 또는 크루저 오디오는 계속 준비합니다."] = "TV動画の準備に失敗しました。他の機器用音声は引き続き準備します。",
            ["재생 준비가 완료되었습니다. TV / 붐박스 / 크루저 중 켜진 장치에서 재생합니다."] = "再生準備が完了しました。電源が入った機器で再生します。",
            ["영상 준비가 완료되었습니다. TV / 붐박스 / 크루저 중 켜진 장치에서 재생합니다."] = "動画の準備が完了しました。電源が入った機器で再生します。",
            ["재생 중"] = "再生中",
            ["새 게임 세션 대기 중"] = "新しいゲームセッションを待機中",
            ["YouTube 재생 정지됨 · 대기열 비움"] = "YouTube再生を停止し、キューを消去しました。",
            ["TV 영상 재생에 문제가 발생했습니다. 붐박스/크루저 오디오는 계속 재생합니다."] = "TV動画に問題が発生しました。他の機器の音声は再生を続けます。",
            ["현재 동기화 영상 다운로드에 실패했습니다. 15초 뒤 자동으로 다시 시도합니다."] = "同期動画のダウンロードに失敗しました。15秒後に再試行します。",
            ["방장에게 YouTube 링크를 보냈어. 동기화 대기 중..."] = "ホストにYouTubeのURLを送信しました。同期を待機中...",
            ["방장과 멀티 동기화 연결을 기다리는 중입니다."] = "ホストとのマルチプレイ同期を待機中...",
            ["방장에게 다음 영상으로 넘기기를 요청했습니다."] = "ホストに次の動画へのスキップを要求しました。",
            ["방장에게 음악 종료 / 대기열 비우기를 요청했습니다."] = "ホストに再生停止とキュー消去を要求しました。",
            ["방장에게 전체 재생목록 셔플을 요청했습니다."] = "ホストに再生リストのシャッフルを要求しました。",
            ["방장에게 이전 곡 다시 재생을 요청했습니다."] = "ホストに以前の曲の再生を要求しました。",
            ["방장에게 재생 기록 삭제를 요청했습니다."] = "ホストに再生履歴の削除を要求しました。",
            ["방장에게 대기열 삭제를 요청했습니다."] = "ホストにキュー項目の削除を要求しました。",
            ["다음 영상 미리 받기에 실패했습니다. 현재 영상은 계속 재생됩니다."] = "次の動画の事前ダウンロードに失敗しました。現在の再生は継続します。",
            ["다음 영상 미리 받기에 실패하여 다음 대기열을 확인합니다."] = "事前ダウンロードに失敗しました。次の項目を確認します。",
            ["방장으로부터 유효하지 않은 YouTube URL을 받아 무시했습니다."] = "ホストからの無効なYouTube URLを無視しました。",
            ["유효하지 않은 원격 YouTube URL을 차단했습니다."] = "無効なリモートYouTube URLをブロックしました。",
            ["영상 다운로드는 완료되었지만 video 파일을 찾지 못했습니다."] = "動画の取得は完了しましたが、動画ファイルが見つかりません。",
            ["오디오 다운로드는 완료되었지만 audio 파일을 찾지 못했습니다."] = "音声の取得は完了しましたが、音声ファイルが見つかりません。",
            ["yt-dlp 또는 Deno를 찾지 못했습니다."] = "yt-dlp または Deno が見つかりません。",
            ["제목이 비어 있습니다."] = "タイトルが空です。",
            ["yt-dlp.exe 자동 준비에 실패했습니다."] = "yt-dlp の自動準備に失敗しました。",
            ["deno.exe 자동 준비에 실패했습니다."] = "Deno の自動準備に失敗しました。",
            ["ffmpeg.exe 자동 준비에 실패했습니다."] = "ffmpeg の自動準備に失敗しました。",
            ["없음"] = "なし",
            ["대기"] = "待機",
            ["알 수 없는 오류"] = "不明なエラー",
            ["시간 초과"] = "タイムアウト",
            ["▶ 현재 재생"] = "▶ 再生中",
            ["⏸ 현재 영상"] = "⏸ 一時停止中",
            ["함선 TV · 붐박스 · 크루저 라디오"] = "船内TV・ラジカセ・クルーザーラジオ",
            ["● 재생 중"] = "● 再生中",
            ["● 준비 중"] = "● 準備中",
            ["● 대기 중"] = "● 待機中",
            ["YouTube 링크를 추가해 주세요"] = "YouTubeのURLを追加してください",
            ["YOUTUBE 링크"] = "YOUTUBE URL",
            ["장치별 볼륨"] = "デバイスごとの音量",
            ["TV"] = "TV",
            ["붐박스"] = "ラジカセ",
            ["크루저"] = "クルーザー",
            ["＋  추가 / 재생"] = "＋  追加 / 再生",
            ["다음 곡"] = "次の曲",
            ["■  전체 종료"] = "■  停止 / 消去",
            ["목록 닫기"] = "一覧を閉じる",
            ["재생 목록"] = "再生リスト",
            ["셔플"] = "シャッフル",
            ["재생 목록이 비어 있습니다."] = "再生リストは空です。",
            ["재생"] = "再生",
            ["삭제"] = "削除",
        };

        /// <summary>
        /// Simplified Chinese whole-string table, listing the same keys in the same order as the
        /// Japanese table. Here "TV" becomes "电视" rather than staying as it is. The three "…자동 준비에
        /// 실패했습니다." keys, the two "…다운로드는 완료되었지만…" keys and short labels such as "없음", "대기" and "시간
        /// 초과" appear in both this table and the Japanese one, but not in the English one.
        /// </summary>
        static readonly Dictionary<string, string> ChineseSimplifiedTexts = new Dictionary<string, string>
        {
            ["재생 완료"] = "已播放",
            ["준비 완료"] = "准备就绪",
            ["미리 받기 대기"] = "等待预加载",
            ["미리 받는 중..."] = "正在预加载...",
            ["미리 받기 완료"] = "预加载完成",
            ["미리 받기 실패"] = "预加载失败",
            ["제목을 불러오는 중..."] = "正在加载标题...",
            ["YouTube 링크를 입력해 주세요."] = "请输入 YouTube 链接。",
            ["필수 도구 확인 중..."] = "正在检查必需工具...",
            ["필수 도구 준비 완료!"] = "必需工具已就绪！",
            ["yt-dlp 다운로드 준비 중..."] = "正在准备下载 yt-dlp...",
            ["Deno 다운로드 준비 중..."] = "正在准备下载 Deno...",
            ["Deno 압축 푸는 중..."] = "正在解压 Deno...",
            ["ffmpeg 다운로드 준비 중..."] = "正在准备下载 ffmpeg...",
            ["ffmpeg 압축 푸는 중..."] = "正在解压 ffmpeg...",
            ["yt-dlp 다운로드 완료"] = "yt-dlp 下载完成",
            ["Deno 다운로드 완료"] = "Deno 下载完成",
            ["ffmpeg 다운로드 완료"] = "ffmpeg 下载完成",
            ["1/3 YouTube 영상/오디오 받는 중..."] = "1/3 正在下载 YouTube 视频/音频...",
            ["1/4 호환 영상 스트림 받는 중..."] = "1/4 正在下载兼容视频流...",
            ["2/4 YouTube 오디오 스트림 받는 중..."] = "2/4 正在下载 YouTube 音频流...",
            ["3/4 TV용 MP4 만드는 중..."] = "3/4 正在制作电视 MP4...",
            ["2/3 붐박스/크루저용 오디오 만드는 중..."] = "2/3 正在制作录音机/巡洋车音频...",
            ["4/4 붐박스/크루저용 오디오 만드는 중..."] = "4/4 正在制作录音机/巡洋车音频...",
            ["3/3 재생 준비 완료!"] = "3/3 播放准备完成！",
            ["필수 도구를 찾지 못했습니다."] = "找不到必需工具。",
            ["yt-dlp.exe가 아직 준비되지 않았습니다. 자동 설치가 끝날 때까지 잠시 기다려 주세요."] = "yt-dlp 尚未就绪，请等待自动安装完成。",
            ["deno.exe가 아직 준비되지 않았습니다. 자동 설치가 끝날 때까지 잠시 기다려 주세요."] = "Deno 尚未就绪，请等待自动安装完成。",
            ["ffmpeg.exe가 아직 준비되지 않았습니다. 자동 설치가 끝날 때까지 잠시 기다려 주세요."] = "ffmpeg 尚未就绪，请等待自动安装完成。",
            ["링크 형식이 이상해."] = "链接格式无效。",
            ["http/https 링크만 지원해."] = "仅支持 HTTP/HTTPS 链接。",
            ["v0.1에서는 YouTube 링크만 지원해."] = "仅支持 YouTube 链接。",
            ["준비됨"] = "已就绪",
            ["YouTube 링크를 붙여넣고 재생 시작을 눌러줘."] = "粘贴 YouTube 链接，然后点击添加/播放。",
            ["필수 도구 준비 완료 · YouTube 링크를 입력해 주세요."] = "工具已就绪，请输入 YouTube 链接。",
            ["멀티 동기화 연결됨 · 방장 재생 상태를 따라가는 중"] = "已连接多人同步，正在跟随房主播放。",
            ["방장 대기열 비어 있음 · 바닐라 장치 사용 중"] = "房主的播放队列为空。",
            ["현재 영상을 준비 중이라 잠시 후 다시 눌러줘."] = "当前视频正在准备，请稍后重试。",
            ["캐시가 없어 다시 준비하는 중..."] = "缓存不存在，正在重新准备...",
            ["셔플할 곡이 2개 이상 필요합니다."] = "至少需要两首歌曲才能随机排序。",
            ["필수 도구를 자동으로 준비 중입니다. 잠시 기다려 주세요."] = "正在自动安装必需工具，请稍候...",
            ["1/4 YouTube 영상 스트림 받는 중..."] = "1/4 正在下载 YouTube 视频流...",
            ["현재 첫 영상을 준비 중입니다. 준비가 끝난 뒤 넘길 수 있습니다."] = "正在准备第一首，完成后可跳过。",
            ["대기열에 다음 영상이 없습니다."] = "队列中没有下一首。",
            ["미리 받아둔 다음 영상으로 바로 넘어가는 중..."] = "正在切换到预加载的下一首...",
            ["대기열 없음 · 마지막 영상 반복 재생 중"] = "队列为空，正在循环最后一首。",
            ["오디오 준비 중입니다. 붐박스 또는 크루저에서 재생할 수 있습니다."] = "正在准备音频，可在录音机或巡洋车播放。",
            ["TV 영상을 준비하지 못했습니다. 붐박스 또는 크루저 오디오는 계속 준비합니다."] = "电视视频准备失败，将继续准备其他设备的音频。",
            ["영상/오디오 재생 준비 중입니다..."] = "正在准备视频/音频播放...",
            ["TV 영상 준비에 실패했습니다. 붐박스 또는 크루저 오디오는 계속 준비합니다."] = "电视视频准备失败，将继续准备其他设备的音频。",
            ["재생 준비가 완료되었습니다. TV / 붐박스 / 크루저 중 켜진 장치에서 재생합니다."] = "播放准备完成，将在已开启的设备上播放。",
            ["영상 준비가 완료되었습니다. TV / 붐박스 / 크루저 중 켜진 장치에서 재생합니다."] = "视频准备完成，将在已开启的设备上播放。",
            ["재생 중"] = "正在播放",
            ["새 게임 세션 대기 중"] = "等待新的游戏会话",
            ["YouTube 재생 정지됨 · 대기열 비움"] = "已停止 YouTube 播放并清空队列。",
            ["TV 영상 재생에 문제가 발생했습니다. 붐박스/크루저 오디오는 계속 재생합니다."] = "电视视频播放出错，其他设备音频继续播放。",
            ["현재 동기화 영상 다운로드에 실패했습니다. 15초 뒤 자동으로 다시 시도합니다."] = "同步视频下载失败，15 秒后自动重试。",
            ["방장에게 YouTube 링크를 보냈어. 동기화 대기 중..."] = "已向房主发送 YouTube 链接，等待同步...",
            ["방장과 멀티 동기화 연결을 기다리는 중입니다."] = "正在等待与房主建立多人同步...",
            ["방장에게 다음 영상으로 넘기기를 요청했습니다."] = "已向房主请求播放下一首。",
            ["방장에게 음악 종료 / 대기열 비우기를 요청했습니다."] = "已向房主请求停止播放并清空队列。",
            ["방장에게 전체 재생목록 셔플을 요청했습니다."] = "已向房主请求随机排序整个播放列表。",
            ["방장에게 이전 곡 다시 재생을 요청했습니다."] = "已向房主请求重播之前的歌曲。",
            ["방장에게 재생 기록 삭제를 요청했습니다."] = "已向房主请求删除播放历史。",
            ["방장에게 대기열 삭제를 요청했습니다."] = "已向房主请求删除队列项目。",
            ["다음 영상 미리 받기에 실패했습니다. 현재 영상은 계속 재생됩니다."] = "下一首预加载失败，当前视频将继续播放。",
            ["다음 영상 미리 받기에 실패하여 다음 대기열을 확인합니다."] = "下一首预加载失败，正在检查后续队列。",
            ["방장으로부터 유효하지 않은 YouTube URL을 받아 무시했습니다."] = "已忽略房主发送的无效 YouTube 链接。",
            ["유효하지 않은 원격 YouTube URL을 차단했습니다."] = "已阻止无效的远程 YouTube 链接。",
            ["영상 다운로드는 완료되었지만 video 파일을 찾지 못했습니다."] = "视频下载完成，但找不到视频文件。",
            ["오디오 다운로드는 완료되었지만 audio 파일을 찾지 못했습니다."] = "音频下载完成，但找不到音频文件。",
            ["yt-dlp 또는 Deno를 찾지 못했습니다."] = "找不到 yt-dlp 或 Deno。",
            ["제목이 비어 있습니다."] = "标题为空。",
            ["yt-dlp.exe 자동 준비에 실패했습니다."] = "自动准备 yt-dlp 失败。",
            ["deno.exe 자동 준비에 실패했습니다."] = "自动准备 Deno 失败。",
            ["ffmpeg.exe 자동 준비에 실패했습니다."] = "自动准备 ffmpeg 失败。",
            ["없음"] = "无",
            ["대기"] = "等待",
            ["알 수 없는 오류"] = "未知错误",
            ["시간 초과"] = "超时",
            ["▶ 현재 재생"] = "▶ 正在播放",
            ["⏸ 현재 영상"] = "⏸ 已暂停",
            ["함선 TV · 붐박스 · 크루저 라디오"] = "飞船电视 · 录音机 · 巡洋车电台",
            ["● 재생 중"] = "● 正在播放",
            ["● 준비 중"] = "● 准备中",
            ["● 대기 중"] = "● 待机中",
            ["YouTube 링크를 추가해 주세요"] = "请添加 YouTube 链接",
            ["YOUTUBE 링크"] = "YOUTUBE 链接",
            ["장치별 볼륨"] = "设备音量",
            ["TV"] = "电视",
            ["붐박스"] = "录音机",
            ["크루저"] = "巡洋车",
            ["＋  추가 / 재생"] = "＋  添加 / 播放",
            ["다음 곡"] = "下一首",
            ["■  전체 종료"] = "■  停止 / 清空",
            ["목록 닫기"] = "关闭列表",
            ["재생 목록"] = "播放列表",
            ["셔플"] = "随机排序",
            ["재생 목록이 비어 있습니다."] = "播放列表为空。",
            ["재생"] = "播放",
            ["삭제"] = "删除",
        };
        /// <summary>
        /// Ordered Japanese pairs. They correspond to the English array but add one key, "재생 기록과
        /// 대기열을 섞었습니다.", and follow a different order. The generic "오류:" is the final entry and
        /// comes after more specific keys, such as "미디어 준비 오류:", that also contain "오류:". The
        /// values keep the ASCII colon of their keys.
        /// </summary>
        static readonly KeyValuePair<string, string>[] JapanesePrefixes =
        {
            new KeyValuePair<string, string>("현재 영상을 준비 중입니다. 새 링크는 대기열에 추가할 수 있습니다.", "現在の動画を準備中です。新しいURLをキューに追加できます。"),
            new KeyValuePair<string, string>("현재 영상 재생 중. 새 링크는 다음 영상으로 대기열에 추가돼.", "再生中です。新しいURLは次の動画としてキューに追加されます。"),
            new KeyValuePair<string, string>("대기열에 추가했습니다. 백그라운드에서 미리 받아두겠습니다.", "キューに追加しました。バックグラウンドで事前ダウンロードします。"),
            new KeyValuePair<string, string>("방장과 LethalTubeTV 버전이 달라.", "ホストとLethalTubeTVのバージョンが異なります。"),
            new KeyValuePair<string, string>("TV, 붐박스 또는 크루저 가까이 가서", "TV・ラジカセ・クルーザーの近くに行き"),
            new KeyValuePair<string, string>("필수 도구 자동 준비에 실패했습니다:", "必要なツールの自動セットアップに失敗しました:"),
            new KeyValuePair<string, string>("다음 영상 미리 받기 마무리 중...", "次の動画の事前ダウンロードを完了中..."),
            new KeyValuePair<string, string>("붐박스/크루저용 오디오 변환 실패:", "ラジカセ/クルーザー用音声の変換失敗:"),
            new KeyValuePair<string, string>("다음 영상을 미리 받는 중입니다.", "次の動画を事前ダウンロード中です。"),
            new KeyValuePair<string, string>("재생 기록과 대기열을 섞었습니다.", "再生履歴とキューをシャッフルしました。"),
            new KeyValuePair<string, string>("yt-dlp 다운로드 중...", "yt-dlp をダウンロード中..."),
            new KeyValuePair<string, string>("ffmpeg 다운로드 중...", "ffmpeg をダウンロード中..."),
            new KeyValuePair<string, string>("영상 준비가 완료되었습니다.", "動画の準備が完了しました。"),
            new KeyValuePair<string, string>("재생 기록에서 삭제했습니다:", "再生履歴から削除しました:"),
            new KeyValuePair<string, string>("Deno 다운로드 중...", "Deno をダウンロード中..."),
            new KeyValuePair<string, string>("ffmpeg 변환 실패:", "ffmpeg 変換失敗:"),
            new KeyValuePair<string, string>("대기열에서 삭제했습니다:", "キューから削除しました:"),
            new KeyValuePair<string, string>("오디오 다운로드 실패:", "音声のダウンロード失敗:"),
            new KeyValuePair<string, string>("영상 다운로드 실패:", "動画のダウンロード失敗:"),
            new KeyValuePair<string, string>("이전 곡 다시 재생:", "以前の曲を再生:"),
            new KeyValuePair<string, string>("미디어 준비 오류:", "メディア準備エラー:"),
            new KeyValuePair<string, string>("재생 시작 실패:", "再生開始失敗:"),
            new KeyValuePair<string, string>("오류:", "エラー:"),
        };
        /// <summary>
        /// Ordered Simplified Chinese pairs, with the same keys in the same order as the Japanese
        /// array and "오류:" again last. The values whose keys end in a colon switch to the
        /// full-width "：", for example "오류:" → "错误：", so a search for an ASCII colon in this
        /// translated text finds none. Like the English value, the value for "TV, 붐박스 또는 크루저 가까이
        /// 가서" ends with "按" and leaves the sentence open.
        /// </summary>
        static readonly KeyValuePair<string, string>[] ChineseSimplifiedPrefixes =
        {
            new KeyValuePair<string, string>("현재 영상을 준비 중입니다. 새 링크는 대기열에 추가할 수 있습니다.", "当前视频正在准备，新链接可以加入队列。"),
            new KeyValuePair<string, string>("현재 영상 재생 중. 새 링크는 다음 영상으로 대기열에 추가돼.", "正在播放，新链接将添加到下一首队列。"),
            new KeyValuePair<string, string>("대기열에 추가했습니다. 백그라운드에서 미리 받아두겠습니다.", "已加入队列，将在后台预加载。"),
            new KeyValuePair<string, string>("방장과 LethalTubeTV 버전이 달라.", "与房主的 LethalTubeTV 版本不一致。"),
            new KeyValuePair<string, string>("TV, 붐박스 또는 크루저 가까이 가서", "请靠近电视、录音机或巡洋车，按"),
            new KeyValuePair<string, string>("필수 도구 자동 준비에 실패했습니다:", "必需工具自动安装失败："),
            new KeyValuePair<string, string>("다음 영상 미리 받기 마무리 중...", "正在完成下一首预加载..."),
            new KeyValuePair<string, string>("붐박스/크루저용 오디오 변환 실패:", "录音机/巡洋车音频转换失败："),
            new KeyValuePair<string, string>("다음 영상을 미리 받는 중입니다.", "正在预加载下一首。"),
            new KeyValuePair<string, string>("재생 기록과 대기열을 섞었습니다.", "已随机排序播放历史和队列。"),
            new KeyValuePair<string, string>("yt-dlp 다운로드 중...", "正在下载 yt-dlp..."),
            new KeyValuePair<string, string>("ffmpeg 다운로드 중...", "正在下载 ffmpeg..."),
            new KeyValuePair<string, string>("영상 준비가 완료되었습니다.", "视频准备完成。"),
            new KeyValuePair<string, string>("재생 기록에서 삭제했습니다:", "已从播放历史删除："),
            new KeyValuePair<string, string>("Deno 다운로드 중...", "正在下载 Deno..."),
            new KeyValuePair<string, string>("ffmpeg 변환 실패:", "ffmpeg 转换失败："),
            new KeyValuePair<string, string>("대기열에서 삭제했습니다:", "已从队列删除："),
            new KeyValuePair<string, string>("오디오 다운로드 실패:", "音频下载失败："),
            new KeyValuePair<string, string>("영상 다운로드 실패:", "视频下载失败："),
            new KeyValuePair<string, string>("이전 곡 다시 재생:", "重播之前的歌曲："),
            new KeyValuePair<string, string>("미디어 준비 오류:", "媒体准备错误："),
            new KeyValuePair<string, string>("재생 시작 실패:", "播放启动失败："),
            new KeyValuePair<string, string>("오류:", "错误："),
        };

        /// <summary>
        /// Panel background. Color32 takes bytes from 0 to 255 and converts implicitly to a float
        /// Color by dividing each by 255, so an alpha of 252 becomes about 0.988. That makes it the
        /// only colour here that is not fully opaque. Color is a struct and so cannot be const,
        /// which means each of these values is built once at type initialisation.
        /// </summary>
        static readonly Color IvoryPanel = new Color32(255, 249, 234, 252);
        /// <summary>
        /// Header shade: (246, 236, 215) differs from IvoryCard by at most 4 in any channel, so the
        /// two are near-identical ivories.
        /// </summary>
        static readonly Color IvoryHeader = new Color32(246, 236, 215, 255);
        static readonly Color IvoryCard = new Color32(246, 237, 219, 255);
        /// <summary>
        /// Lightest of the ivories: (255, 254, 248) becomes about (1.0, 0.996, 0.973) as floats,
        /// which is almost white.
        /// </summary>
        static readonly Color IvoryField = new Color32(255, 254, 248, 255);
        /// <summary>
        /// Main teal: (28, 154, 138) becomes about (0.110, 0.604, 0.541) after the divide-by-255
        /// conversion.
        /// </summary>
        static readonly Color TealMain = new Color32(28, 154, 138, 255);
        /// <summary>
        /// Same teal family with every channel lowered (28→20, 154→122, 138→109), giving the darker
        /// partner named after TealMain.
        /// </summary>
        static readonly Color TealHover = new Color32(20, 122, 109, 255);
        /// <summary>
        /// The browns run from BrownText (94, 74, 51), the darkest, through BrownSubtle (137, 108,
        /// 70), to this one at (156, 107, 46), which has the lowest blue channel of the three and
        /// is the most saturated.
        /// </summary>
        static readonly Color BrownTitle = new Color32(156, 107, 46, 255);
        static readonly Color BrownText = new Color32(94, 74, 51, 255);
        static readonly Color BrownSubtle = new Color32(137, 108, 70, 255);
        /// <summary>
        /// Border tone (217, 199, 168): in each channel it is lighter than every brown and darker
        /// than every ivory.
        /// </summary>
        static readonly Color SoftBorder = new Color32(217, 199, 168, 255);
        /// <summary>
        /// Clay red: (183, 93, 75) becomes about (0.718, 0.365, 0.294) as floats.
        /// </summary>
        static readonly Color ClayDanger = new Color32(183, 93, 75, 255);
        /// <summary>
        /// Darker clay with every channel lowered (183→153, 93→67, 75→53), matching how TealHover
        /// relates to TealMain.
        /// </summary>
        static readonly Color ClayHover = new Color32(153, 67, 53, 255);
    }
}
