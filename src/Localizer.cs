using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HostToolkit
{
    /// <summary>
    /// Turns the add-on's Chinese interface text into the selected language. The Chinese string is
    /// both the lookup key and the fallback, so any text with no row still shows, in Chinese.
    /// Language numbers 0 to 4 match the Data columns and the Codes and Names arrays.
    /// </summary>
    internal static class Localizer
    {
        /// 0 zh, 1 en, 2 ja, 3 ko, 4 vi
        public static int Lang;
        /// <summary>
        /// Runs synchronously on the thread that calls Set, and only after Lang already holds the
        /// new value. Handlers can therefore re-translate straight away. Assigning Lang directly
        /// does not raise it.
        /// </summary>
        public static System.Action Changed;

        // zh, en, ja, ko, vi
        private static readonly string[] Data = {
"（房主之间同步）", "(synced between owners)", "（オーナー間で同期）", "(방장끼리 동기화)", "(đồng bộ giữa các chủ phòng)",
"，只显示最近的 {0} 个", ", showing nearest {0} only", "、近い {0} 件のみ表示", ", 가까운 {0}개만 표시", ", chỉ hiện {0} gần nhất",
"[房主]", "[Owner]", "[オーナー]", "[방장]", "[Chủ phòng]",
"[房主权限]", "[Co-owner]", "[共同オーナー]", "[공동 방장]", "[Đồng chủ]",
"[共享]", "[Shared]", "[共有]", "[공유]", "[Chia sẻ]",
"{0:0.0}/秒", "{0:0.0}/s", "{0:0.0}/秒", "{0:0.0}/초", "{0:0.0}/giây",
"{0} 开关", "{0} toggle", "{0} ON/OFF", "{0} 켜기/끄기", "Bật/tắt {0}",
"{0} 没装本模组，无限体力对他无效", "{0} lacks the mod; infinite stamina won't work on them", "{0} はMOD未導入のためスタミナ無限は無効", "{0}님은 모드 미설치, 무한 스태미나 적용 안 됨", "{0} chưa cài mod, thể lực vô hạn không có tác dụng",
"{0} 名玩家没装本模组：房主退出时他们会掉线（原版只要主机一换就退回菜单）", "{0} player(s) lack this mod: they will drop when the owner leaves (vanilla returns to menu on any host change)", "{0} 人がこのMOD未導入：オーナー退出時に切断されます（バニラはホストが替わるとメニューに戻ります）", "{0}명이 이 모드를 설치하지 않음: 방장이 나가면 끊깁니다 (원본 게임은 호스트가 바뀌면 메뉴로 돌아감)", "{0} người chưa cài mod: họ sẽ bị ngắt khi chủ phòng rời (bản gốc về menu mỗi khi đổi chủ máy)",
"{0}：没有权限", "{0}: no permission", "{0}：権限なし", "{0}: 권한 없음", "{0}: Không có quyền",
"14天", "14 days", "14日", "14일", "14 ngày",
"1个月", "1 month", "1か月", "1개월", "1 tháng",
"1天", "1 day", "1日", "1일", "1 ngày",
"3天", "3 days", "3日", "3일", "3 ngày",
"7天", "7 days", "7日", "7일", "7 ngày",
"SteamID 应该是 17 位数字（7656119 开头）", "SteamID must be 17 digits (starting with 7656119)", "SteamID は17桁の数字です（7656119で始まる）", "SteamID는 17자리 숫자여야 합니다 (7656119로 시작)", "SteamID phải gồm 17 chữ số (bắt đầu bằng 7656119)",
"WASD 移动，空格上升，Ctrl / C 下降，按住 Shift 加速", "WASD move, Space up, Ctrl / C down, hold Shift to boost", "WASDで移動、スペースで上昇、Ctrl / Cで下降、Shift長押しで加速", "WASD 이동, Space 상승, Ctrl / C 하강, Shift 누르면 가속", "WASD di chuyển, Space bay lên, Ctrl / C hạ xuống, giữ Shift để tăng tốc",
"按 SteamID 封禁", "Ban by SteamID", "SteamIDでBAN", "SteamID로 차단", "Cấm theo SteamID",
"按 SteamID，进你开的房间会被自动踢出", "By SteamID; auto-kicked when joining your rooms", "SteamID指定。あなたの部屋に入ると自動でキック", "SteamID 기준, 내가 연 방에 들어오면 자동 추방", "Theo SteamID, vào phòng bạn mở sẽ bị tự động kick",
"按住使用键一直开火", "Hold use key for continuous fire", "使用キー長押しで連射", "사용 키를 누르고 있으면 연사", "Giữ phím dùng để bắn liên tục",
"保存配置", "Save config", "設定を保存", "설정 저장", "Lưu cấu hình",
"保存失败，详情看 BepInEx 日志", "Save failed, see BepInEx log", "保存失敗。詳細は BepInEx ログを参照", "저장 실패, BepInEx 로그 확인", "Lưu thất bại, xem chi tiết trong log BepInEx",
"保存在房主电脑上，对你以后开的房间一直有效", "Saved on owner's PC; applies to all your future rooms", "オーナーのPCに保存され、今後の部屋でも有効", "방장 PC에 저장되어 이후 여는 방에도 계속 적용", "Lưu trên máy chủ phòng, áp dụng cho mọi phòng bạn mở sau này",
"变色速度", "Color speed", "変色速度", "색 변경 속도", "Tốc độ đổi màu",
"不点保存的话，自身页的改动只在这次游戏里有效。", "Without saving, Self page changes last this session only.", "保存しない場合、自分ページの変更は今回のプレイのみ有効です。", "저장하지 않으면 자신 탭 변경은 이번 게임에서만 유효합니다.", "Nếu không lưu, thay đổi ở trang Bản thân chỉ có hiệu lực trong lần chơi này.",
"不受伤害、不会死亡", "No damage, can't die", "ダメージを受けず死なない", "피해 없음, 죽지 않음", "Không nhận sát thương, không chết",
"彩虹变色", "Rainbow color", "レインボー", "무지개 색", "Đổi màu cầu vồng",
"超稀有代币箱", "Ultra rare token box", "ウルトラレアトークン箱", "초희귀 토큰 상자", "Hộp token siêu hiếm",
"撤销", "Revoke", "取り消し", "취소", "Thu hồi",
"撤销房主权限", "Revoke co-owner", "共同オーナー解除", "공동 방장 해제", "Thu hồi đồng chủ",
"撤销共享", "Revoke shared", "共有を解除", "공유 해제", "Thu hồi chia sẻ",
"惩罚", "Punish", "お仕置き", "처벌", "Trừng phạt",
"持续效果", "Ongoing effects", "持続効果", "지속 효과", "Hiệu ứng liên tục",
"冲刺速度", "Sprint speed", "ダッシュ速度", "달리기 속도", "Tốc độ chạy nhanh",
"冲刺体力一直是满的", "Sprint stamina always full", "ダッシュ用スタミナが常に満タン", "달리기 스태미나 항상 최대", "Thể lực chạy luôn đầy",
"传送过去", "Teleport there", "テレポート", "텔레포트", "Dịch chuyển đến",
"传送全部玩家", "Teleport all players", "全プレイヤーをTP", "전체 플레이어 텔레포트", "Dịch chuyển tất cả người chơi",
"传送选中玩家", "Teleport selected", "選択プレイヤーをTP", "선택 플레이어 텔레포트", "Dịch chuyển người chơi đã chọn",
"传送自己", "Teleport self", "自分をTP", "나를 텔레포트", "Dịch chuyển bản thân",
"纯黑", "Pure black", "ブラック", "블랙", "Đen tuyền",
"摧毁", "Destroy", "破壊", "파괴", "Phá hủy",
"摧毁了 {0} 个", "Destroyed {0}", "{0} 個を破壊", "{0}개 파괴함", "Đã phá hủy {0}",
"打开 / 关闭菜单", "Open / close menu", "メニュー開閉", "메뉴 열기 / 닫기", "Mở / đóng menu",
"打开开关后下面的倍率才生效，关掉立即恢复原版", "Multipliers apply only when on; off restores vanilla", "ONにすると下の倍率が有効、OFFで即座にバニラに戻る", "켜야 아래 배율이 적용되며, 끄면 즉시 원래대로", "Bật công tắc thì hệ số bên dưới mới có hiệu lực, tắt là trở về mặc định ngay",
"代币箱", "Token box", "トークン箱", "토큰 상자", "Hộp token",
"单机模式", "Singleplayer", "シングルプレイ", "싱글 모드", "Chế độ chơi đơn",
"当前：", "Current: ", "現在：", "현재:", "Hiện tại:",
"当前：无", "Current: none", "現在：なし", "현재: 없음", "Hiện tại: Không",
"地图随机", "Random on map", "マップ上ランダム", "맵 무작위", "Ngẫu nhiên trên bản đồ",
"点「给共享」或「给房主权限」时使用这个时长", "Used when you click \"Give shared\" or \"Give co-owner\"", "「共有を付与」「共同オーナー付与」で使う期間", "「공유 부여」「공동 방장 부여」 시 사용할 기간", "Dùng khi bấm \"Cấp chia sẻ\" hoặc \"Cấp đồng chủ\"",
"点「给共享」时使用这个时长", "Duration used by \"Give shared\"", "「共有付与」時にこの期間を使用", "「공유 부여」 시 이 시간 적용", "Thời hạn dùng khi bấm \"Chia sẻ\"",
"点按键框后按下新按键；Esc 取消，Backspace 清除", "Click a key box, then press a key; Esc cancel, Backspace clear", "枠をクリックして新しいキーを押す。Escで取消、Backspaceで消去", "키 칸 클릭 후 새 키 입력; Esc 취소, Backspace 삭제", "Bấm ô phím rồi nhấn phím mới; Esc để hủy, Backspace để xóa",
"掉进虚空 → 传回卡车 → 再掉，一直循环", "Fall into void → back to truck → fall again, looping", "奈落に落下 → トラックに戻る → また落下、を繰り返す", "공허 낙하 → 트럭 복귀 → 다시 낙하, 무한 반복", "Rơi vào hư không → về xe tải → rơi tiếp, lặp mãi",
"对方也要装本模组才生效", "Target also needs the mod", "相手もMOD導入が必要", "상대도 모드를 설치해야 적용", "Người kia cũng phải cài mod mới có tác dụng",
"对房间里所有人和物体生效", "Affects everyone and everything in room", "部屋の全員と全オブジェクトに適用", "방 안의 모든 사람과 물체에 적용", "Áp dụng cho mọi người và vật trong phòng",
"对选中玩家施加惩罚", "Punish selected player", "選択プレイヤーにお仕置き", "선택 플레이어 처벌", "Trừng phạt người chơi đã chọn",
"蹲行速度", "Crouch speed", "しゃがみ速度", "앉아 이동 속도", "Tốc độ đi cúi",
"翻滚速度", "Tumble speed", "転がり速度", "구르기 속도", "Tốc độ lăn",
"房间管理", "Room management", "部屋管理", "방 관리", "Quản lý phòng",
"房间里还没有其他玩家", "No other players in room", "他のプレイヤーはいません", "방에 다른 플레이어가 없습니다", "Phòng chưa có người chơi khác",
"房间已开放", "Room unlocked", "部屋を開放しました", "방 잠금 해제됨", "Phòng đã mở",
"房间已锁定，新玩家进不来", "Room locked, new players can't join", "部屋をロック中、新規参加不可", "방 잠김, 새 플레이어 입장 불가", "Phòng đã khóa, người mới không vào được",
"房主", "Owner", "オーナー", "방장", "Chủ phòng",
"房主 · 取回主机中", "Owner · reclaiming host", "オーナー · ホスト奪還中", "방장 · 호스트 회수 중", "Chủ phòng · Đang lấy lại host",
"房主：{0}\n主机：{1}\n人数：{2}", "Owner: {0}\nHost: {1}\nPlayers: {2}", "オーナー：{0}\nホスト：{1}\n人数：{2}", "방장: {0}\n호스트: {1}\n인원: {2}", "Chủ phòng: {0}\nHost: {1}\nSố người: {2}",
"房主给了你房主权限：{0}", "The owner made you co-owner: {0}", "オーナーがあなたを共同オーナーにしました：{0}", "방장이 당신에게 공동 방장 권한을 줬습니다: {0}", "Chủ phòng đã cấp cho bạn quyền đồng chủ: {0}",
"房主给了你共享主机：{0}", "Owner gave you shared host: {0}", "オーナーから共有ホストを付与：{0}", "방장이 공유 호스트를 부여함: {0}", "Chủ phòng đã cho bạn host chia sẻ: {0}",
"房主和共享主机可用", "Owner and shared host only", "オーナーと共有ホストが使用可", "방장 및 공유 호스트 사용 가능", "Chủ phòng và host chia sẻ dùng được",
"房主回来了，主机已归还", "Owner is back, host returned", "オーナーが復帰、ホストを返還しました", "방장 복귀, 호스트 반환됨", "Chủ phòng đã quay lại, đã trả host",
"房主取消了你的房主权限", "The owner revoked your co-owner rights", "オーナーが共同オーナー権限を解除しました", "방장이 공동 방장 권한을 해제했습니다", "Chủ phòng đã thu hồi quyền đồng chủ của bạn",
"房主取消了你的共享主机", "Owner revoked your shared host", "オーナーが共有ホストを解除しました", "방장이 공유 호스트를 해제함", "Chủ phòng đã thu hồi host chia sẻ của bạn",
"房主权限", "Co-owner", "共同オーナー", "공동 방장", "Đồng chủ",
"房主已接回主机", "Owner reclaimed host", "オーナーがホストを取り戻しました", "방장이 호스트를 되찾음", "Chủ phòng đã lấy lại host",
"飞行穿墙", "Noclip fly", "ノークリップ飛行", "노클립 비행", "Bay xuyên tường",
"飞行速度", "Fly speed", "飛行速度", "비행 속도", "Tốc độ bay",
"飞行与跳跃", "Fly & jump", "飛行とジャンプ", "비행 및 점프", "Bay & nhảy",
"封禁", "Ban", "BAN", "차단", "Cấm",
"复活", "Revive", "復活", "부활", "Hồi sinh",
"复活了 {0} 只怪", "Revived {0} monsters", "{0} 体のモンスターを復活", "몬스터 {0}마리 부활", "Đã hồi sinh {0} quái",
"复活全部怪物", "Revive all monsters", "全モンスター復活", "모든 몬스터 부활", "Hồi sinh tất cả quái",
"复活自己", "Revive self", "自分を復活", "나 부활", "Hồi sinh bản thân",
"给房主权限", "Give co-owner", "共同オーナー付与", "공동 방장 부여", "Cấp đồng chủ",
"给共享", "Give shared", "共有付与", "공유 부여", "Chia sẻ",
"共 {0} 个，按距离排序", "{0} total, by distance", "計 {0} 個、距離順", "총 {0}개, 거리순", "Tổng {0}, sắp theo khoảng cách",
"共 {0} 人（不含你自己的那一行）", "{0} players (excluding you)", "計 {0} 人（自分の行は除く）", "총 {0}명 (본인 제외)", "Tổng {0} người (không tính dòng của bạn)",
"共享主机", "Shared host", "共有ホスト", "공유 호스트", "Host chia sẻ",
"共享主机 / 房主权限", "Shared host / Co-owner", "共有ホスト / 共同オーナー", "공유 호스트 / 공동 방장", "Chủ chia sẻ / Đồng chủ",
"共享主机时长", "Shared host duration", "共有ホスト期間", "공유 호스트 기간", "Thời hạn host chia sẻ",
"共享主机与封禁记录", "Shared hosts & bans", "共有ホストとBAN記録", "공유 호스트 및 차단 기록", "Host chia sẻ & danh sách cấm",
"怪物", "Monsters", "モンスター", "몬스터", "Quái",
"怪物看不见、不追这个玩家", "Monsters ignore this player", "モンスターに見えず追われない", "몬스터가 이 플레이어를 못 보고 추격 안 함", "Quái không thấy, không đuổi người này",
"怪物看不见你、不追你", "Monsters ignore you", "モンスターに見えず追われない", "몬스터가 나를 못 보고 추격 안 함", "Quái không thấy, không đuổi bạn",
"怪物无视", "Monster ignore", "モンスター無視", "몬스터 무시", "Quái phớt lờ",
"关", "Off", "OFF", "끔", "Tắt",
"关闭", "Close", "閉じる", "끄기", "Đóng",
"关掉后所有透视都不显示", "Off hides all ESP", "OFFで全ESPを非表示", "끄면 모든 ESP 숨김", "Tắt thì mọi ESP đều ẩn",
"管理地图上已有的贵重物品、道具和怪物", "Manage valuables, items and monsters on map", "マップ上の貴重品・アイテム・モンスターを管理", "맵의 귀중품, 아이템, 몬스터 관리", "Quản lý đồ quý, vật phẩm và quái trên bản đồ",
"贵重物品", "Valuables", "貴重品", "귀중품", "Đồ quý",
"贵重物品 · 道具 · 代币箱 · 怪物", "Valuables · Items · Token boxes · Monsters", "貴重品 · アイテム · トークン箱 · モンスター", "귀중품 · 아이템 · 토큰 상자 · 몬스터", "Đồ quý · Vật phẩm · Hộp token · Quái",
"贵重物品与武器道具", "Valuables & weapons/items", "貴重品と武器アイテム", "귀중품 및 무기/아이템", "Đồ quý & vũ khí/vật phẩm",
"罕见代币箱", "Uncommon token box", "アンコモントークン箱", "고급 토큰 상자", "Hộp token hiếm vừa",
"琥珀橙", "Amber", "アンバー", "앰버 오렌지", "Cam hổ phách",
"恢复默认配置", "Reset to defaults", "設定を初期化", "기본 설정 복원", "Khôi phục cấu hình mặc định",
"回满血", "Full heal", "全回復", "체력 회복", "Hồi đầy máu",
"尖啸者锁定", "Upscream lock", "Upscreamロック", "Upscream 고정", "Khóa Upscream",
"尖啸者已锁定 {0}", "Upscream locked on {0}", "Upscreamが {0} をロック", "Upscream이 {0} 고정 중", "Upscream đã khóa {0}",
"解封", "Unban", "BAN解除", "차단 해제", "Bỏ cấm",
"界面", "UI", "UI", "인터페이스", "Giao diện",
"界面缩放", "UI scale", "UIスケール", "UI 크기", "Tỉ lệ giao diện",
"仅限本次", "This session only", "今回のみ", "이번만", "Chỉ lần này",
"进入关卡后才能生成", "Spawn only in a level", "レベル内でのみ生成可", "레벨 입장 후 생성 가능", "Vào màn chơi mới tạo được",
"进入关卡后才能刷怪", "Spawn monsters only in a level", "レベル内でのみ湧かせ可", "레벨 입장 후 몬스터 소환 가능", "Vào màn chơi mới tạo quái được",
"进入关卡后可用", "Available in a level", "レベル内で使用可", "레벨 입장 후 사용 가능", "Dùng được khi vào màn chơi",
"局内", "In-game", "ゲーム内", "게임 내", "Trong trận",
"距离", "Distance", "距離", "거리", "Khoảng cách",
"卡车", "Truck", "トラック", "트럭", "Xe tải",
"卡车 · 房间 · 贵重物品 · 怪物", "Truck · Room · Valuables · Monsters", "トラック · 部屋 · 貴重品 · モンスター", "트럭 · 방 · 귀중품 · 몬스터", "Xe tải · Phòng · Đồ quý · Quái",
"卡车出生点", "Truck spawn", "トラック出現地点", "트럭 스폰 지점", "Điểm xuất phát xe tải",
"卡车已被房主锁定，暂时不能发车", "Truck locked by owner, can't depart", "オーナーがトラックをロック中、出発不可", "방장이 트럭을 잠가 출발 불가", "Xe tải đã bị chủ phòng khóa, tạm thời không thể xuất phát",
"卡车已解锁", "Truck unlocked", "トラックのロック解除", "트럭 잠금 해제됨", "Đã mở khóa xe tải",
"卡车已锁定", "Truck locked", "トラックをロック", "트럭 잠김", "Đã khóa xe tải",
"卡车与房间", "Truck & room", "トラックと部屋", "트럭 및 방", "Xe tải & phòng",
"开", "On", "ON", "켬", "Bật",
"开启", "Enable", "有効", "켜기", "Bật",
"开启后谁都没法发车", "When on, nobody can depart", "ONで誰も出発できない", "켜면 아무도 출발 불가", "Bật thì không ai cho xe chạy được",
"开启后新玩家进不来", "When on, new players can't join", "ONで新規参加不可", "켜면 새 플레이어 입장 불가", "Bật thì người mới không vào được",
"开枪不震屏，子弹不散射", "No screen shake, no bullet spread", "射撃時の画面揺れと拡散なし", "사격 시 화면 흔들림·탄 퍼짐 없음", "Bắn không rung màn hình, đạn không tản",
"开枪时枪不会往后弹", "Gun doesn't kick back", "射撃時の反動なし", "사격 시 반동 없음", "Súng không giật khi bắn",
"空中也能一直跳", "Jump repeatedly in midair", "空中で何度でもジャンプ", "공중에서도 계속 점프", "Nhảy liên tục cả trên không",
"控制", "Control", "操作", "조작", "Điều khiển",
"快捷键", "Hotkeys", "ショートカット", "단축키", "Phím tắt",
"快捷键改完会自动写入 BepInEx 配置文件。自身页的快捷键只有房主能用。", "Hotkeys save to the BepInEx config automatically. Self page hotkeys are owner-only.", "ショートカットは BepInEx 設定ファイルに自動保存。自分ページのショートカットはオーナー専用。", "단축키는 BepInEx 설정 파일에 자동 저장됩니다. 자신 탭 단축키는 방장만 사용 가능.", "Phím tắt tự động lưu vào file cấu hình BepInEx. Phím tắt trang Bản thân chỉ chủ phòng dùng được.",
"快捷键已清空（菜单键恢复为 F6）", "Hotkeys cleared (menu key reset to F6)", "ショートカットを消去（メニューキーはF6に戻る）", "단축키 초기화됨 (메뉴 키는 F6)", "Đã xóa phím tắt (phím menu về F6)",
"拉到我面前", "Bring to me", "目の前に引き寄せ", "내 앞으로 당기기", "Kéo đến trước mặt tôi",
"拉过来", "Bring", "引き寄せ", "당기기", "Kéo lại",
"拉过来 {0} 个", "Brought {0}", "{0} 個を引き寄せ", "{0}개 당김", "Đã kéo {0}",
"类别", "Category", "カテゴリ", "분류", "Loại",
"连发", "Auto fire", "連射", "연사", "Bắn liên thanh",
"列表", "List", "リスト", "목록", "Danh sách",
"没有匹配的物品", "No matching items", "一致するアイテムなし", "일치하는 항목 없음", "Không có vật phẩm phù hợp",
"没有找到", "Not found", "見つかりません", "찾을 수 없음", "Không tìm thấy",
"没找到尖啸者（Upscream）", "Upscream not found", "Upscreamが見つかりません", "Upscream을 찾을 수 없음", "Không tìm thấy Upscream",
"每发子弹数", "Bullets per shot", "1発あたり弾数", "발당 탄 수", "Số đạn mỗi phát",
"秒杀了 {0} 只怪", "Killed {0} monsters", "{0} 体のモンスターを即死", "몬스터 {0}마리 즉사", "Đã giết ngay {0} quái",
"秒杀全部怪物", "Kill all monsters", "全モンスター即死", "모든 몬스터 즉사", "Giết ngay tất cả quái",
"名单", "List", "名簿", "명단", "Danh sách",
"名单只有开房间的房主能管理。", "Only the room creator can manage the lists.", "リストを管理できるのは部屋を作ったオーナーだけです。", "목록은 방을 만든 방장만 관리할 수 있습니다.", "Chỉ người tạo phòng mới quản lý được danh sách.",
"默认", "Default", "デフォルト", "기본", "Mặc định",
"目标", "Target", "対象", "대상", "Mục tiêu",
"目的地", "Destination", "目的地", "목적지", "Đích đến",
"你是房主，但主机暂时不在你手上，正在自动取回……", "You're the owner but not host; reclaiming automatically...", "あなたはオーナーですが、ホスト権が一時的に離れています。自動奪還中……", "방장이지만 호스트 권한이 없어 자동 회수 중……", "Bạn là chủ phòng nhưng tạm không giữ host, đang tự lấy lại…",
"配色", "Theme", "配色", "색상", "Màu sắc",
"配置", "Config", "設定", "설정", "Cấu hình",
"配置文件：BepInEx\\config\\HostToolkit\\settings.txt", "Config file: BepInEx\\config\\HostToolkit\\settings.txt", "設定ファイル：BepInEx\\config\\HostToolkit\\settings.txt", "설정 파일: BepInEx\\config\\HostToolkit\\settings.txt", "File cấu hình: BepInEx\\config\\HostToolkit\\settings.txt",
"配置已保存，下次启动游戏会自动读取", "Config saved, loads on next launch", "設定を保存。次回起動時に自動読込", "설정 저장됨, 다음 실행 시 자동 로드", "Đã lưu cấu hình, lần sau mở game sẽ tự tải",
"批量操作只作用于当前搜索结果。删除的怪本关不会再刷新；杀死的怪过一会儿会复活。", "Batch actions apply to search results only. Deleted monsters won't respawn this level; killed ones revive later.", "一括操作は現在の検索結果のみ対象。削除したモンスターはこのレベルで再出現せず、倒したものはしばらくで復活します。", "일괄 작업은 현재 검색 결과에만 적용. 삭제한 몬스터는 이번 레벨에 재등장 안 함; 죽인 몬스터는 잠시 후 부활.", "Thao tác hàng loạt chỉ áp dụng cho kết quả tìm kiếm. Quái bị xóa sẽ không xuất hiện lại trong màn này; quái bị giết sẽ hồi sinh sau một lúc.",
"批量传送", "Batch teleport", "一括TP", "일괄 텔레포트", "Dịch chuyển hàng loạt",
"普通代币箱", "Common token box", "コモントークン箱", "일반 토큰 상자", "Hộp token thường",
"普通玩家", "Player", "一般プレイヤー", "일반 플레이어", "Người chơi thường",
"启用自定义速度", "Enable custom speed", "カスタム速度を有効化", "사용자 속도 사용", "Bật tốc độ tùy chỉnh",
"浅色", "Light", "ライト", "라이트", "Sáng",
"强制发车", "Force depart", "強制出発", "강제 출발", "Ép xe xuất phát",
"清空", "Clear", "消去", "비우기", "Xóa hết",
"清空全部快捷键", "Clear all hotkeys", "全ショートカット消去", "모든 단축키 삭제", "Xóa tất cả phím tắt",
"请按键…", "Press a key…", "キーを押してください…", "키를 누르세요…", "Nhấn phím…",
"全部摧毁", "Destroy all", "全て破壊", "모두 파괴", "Phá hủy tất cả",
"全部关", "All off", "全てOFF", "모두 끄기", "Tắt tất cả",
"全部恢复默认", "Reset all", "全て初期化", "모두 기본값", "Khôi phục tất cả mặc định",
"全部拉到我面前", "Bring all to me", "全て目の前に引き寄せ", "모두 내 앞으로", "Kéo tất cả đến trước mặt tôi",
"全部杀死", "Kill all", "全て倒す", "모두 처치", "Giết tất cả",
"全部删除", "Delete all", "全て削除", "모두 삭제", "Xóa tất cả",
"全部送到卡车", "Send all to truck", "全てトラックへ", "모두 트럭으로", "Gửi tất cả lên xe tải",
"全部无敌", "All indestructible", "全て無敵", "모두 무적", "Tất cả bất tử",
"全部无重量", "All weightless", "全て無重量", "모두 무게 없음", "Tất cả không trọng lượng",
"全局", "Global", "全体", "전역", "Toàn cục",
"全局零重力", "Global zero gravity", "全体無重力", "전역 무중력", "Không trọng lực toàn cục",
"全局无限能量", "Global infinite energy", "全体エネルギー無限", "전역 무한 에너지", "Năng lượng vô hạn toàn cục",
"全选", "Select all", "全選択", "전체 선택", "Chọn tất cả",
"森林绿", "Forest green", "フォレストグリーン", "포레스트 그린", "Xanh rừng",
"杀死", "Kill", "倒す", "처치", "Giết",
"删除", "Delete", "削除", "삭제", "Xóa",
"删除了 {0} 只怪（本关不会再出现）", "Deleted {0} monsters (gone this level)", "{0} 体のモンスターを削除（このレベルで再出現なし）", "몬스터 {0}마리 삭제 (이번 레벨 재등장 없음)", "Đã xóa {0} quái (không xuất hiện lại trong màn này)",
"设置", "Settings", "設定", "설정", "Cài đặt",
"身份 · 共享主机 · 踢封 · 传送", "Role · Shared host · Kick/Ban · Teleport", "権限 · 共有ホスト · キック/BAN · TP", "신분 · 공유 호스트 · 추방/차단 · 텔레포트", "Vai trò · Host chia sẻ · Kick/Cấm · Dịch chuyển",
"身体颜色不断循环变化，所有人都能看到", "Body color cycles, visible to all", "体の色が循環変化、全員に見える", "몸 색이 계속 바뀜, 모두에게 보임", "Màu cơ thể đổi liên tục, mọi người đều thấy",
"深色", "Dark", "ダーク", "다크", "Tối",
"生成", "Spawn", "生成", "생성", "Tạo",
"生成 {0}", "Spawn {0}", "{0} を生成", "{0} 생성", "Tạo {0}",
"生成了 {0} 个 {1}", "Spawned {0} {1}", "{1} を {0} 個生成", "{1} {0}개 생성함", "Đã tạo {0} {1}",
"生成位置", "Spawn location", "生成位置", "생성 위치", "Vị trí tạo",
"生死 · 血量 · 无敌 · 体力", "Life · Health · God · Stamina", "生死 · HP · 無敵 · スタミナ", "생사 · 체력 · 무적 · 스태미나", "Sống chết · Máu · Bất tử · Thể lực",
"剩 {0} 天 {1} 小时", "{0}d {1}h left", "残り {0} 日 {1} 時間", "{0}일 {1}시간 남음", "Còn {0} ngày {1} giờ",
"剩 {0} 小时 {1} 分", "{0}h {1}m left", "残り {0} 時間 {1} 分", "{0}시간 {1}분 남음", "Còn {0} giờ {1} phút",
"世界", "World", "ワールド", "월드", "Thế giới",
"手动添加", "Add manually", "手動追加", "직접 추가", "Thêm thủ công",
"授权时长", "Grant duration", "付与期間", "부여 기간", "Thời hạn cấp quyền",
"数据文件：BepInEx\\config\\HostToolkit\\hostdata.txt", "Data file: BepInEx\\config\\HostToolkit\\hostdata.txt", "データファイル：BepInEx\\config\\HostToolkit\\hostdata.txt", "데이터 파일: BepInEx\\config\\HostToolkit\\hostdata.txt", "File dữ liệu: BepInEx\\config\\HostToolkit\\hostdata.txt",
"数量", "Count", "数量", "수량", "Số lượng",
"刷出 {0}", "Spawn {0}", "{0} を湧かせる", "{0} 소환", "Tạo {0}",
"刷怪", "Spawn monsters", "モンスター湧かせ", "몬스터 소환", "Tạo quái",
"刷了 {0} 只 {1}", "Spawned {0} {1}", "{1} を {0} 体湧かせた", "{1} {0}마리 소환함", "Đã tạo {0} {1}",
"刷在", "Spawn at", "湧かせ位置", "소환 위치", "Tạo tại",
"摔不坏、撞不掉价", "Unbreakable, no value loss", "落としても壊れず価値が下がらない", "파손·가치 하락 없음", "Không vỡ, va chạm không mất giá",
"死亡", "Kill", "死亡", "사망", "Chết",
"死亡 → 0.5 秒复活 → 0.5 秒再死，一直循环", "Die → revive in 0.5s → die in 0.5s, looping", "死亡 → 0.5秒で復活 → 0.5秒で再死亡、を繰り返す", "사망 → 0.5초 후 부활 → 0.5초 후 사망, 무한 반복", "Chết → 0,5 giây hồi sinh → 0,5 giây chết lại, lặp mãi",
"送到卡车 {0} 个", "Sent {0} to truck", "{0} 個をトラックへ", "{0}개 트럭으로 보냄", "Đã gửi {0} lên xe tải",
"送卡车", "To truck", "トラックへ", "트럭으로", "Gửi lên xe tải",
"搜索", "Search", "検索", "검색", "Tìm kiếm",
"所有贵重物品轻得像纸", "All valuables light as paper", "全貴重品が紙のように軽くなる", "모든 귀중품이 종이처럼 가벼움", "Mọi đồ quý nhẹ như giấy",
"所有武器和道具的电量一直是满的", "All weapons and items always fully charged", "全武器・アイテムのバッテリーが常に満タン", "모든 무기·아이템 배터리 항상 가득", "Pin mọi vũ khí và vật phẩm luôn đầy",
"所有物体、怪物、玩家失重漂浮（其他玩家要装本模组才会飘）", "Objects, monsters and players float (others need the mod to float)", "全オブジェクト・モンスター・プレイヤーが無重力で浮遊（他プレイヤーはMOD導入時のみ）", "모든 물체·몬스터·플레이어 무중력 (다른 플레이어는 모드 설치 필요)", "Mọi vật, quái, người chơi đều lơ lửng (người khác phải cài mod mới bay)",
"锁", "Lock", "ロック", "잠금", "Khóa",
"锁定房间", "Lock room", "部屋をロック", "방 잠금", "Khóa phòng",
"锁定卡车", "Lock truck", "トラックをロック", "트럭 잠금", "Khóa xe tải",
"锁在我面前翻滚", "Tumble-lock in front of me", "目の前で転倒固定", "내 앞에 고정해 구르기", "Khóa lăn trước mặt tôi",
"踢出", "Kick", "キック", "추방", "Kick",
"提交到提交点后，结算时每人都会拿到对应的化妆品代币", "Extract it at an extraction point; everyone gets the matching cosmetic token at the results screen", "回収ポイントに納品すると、結果画面で全員に対応するコスメトークンが入ります", "추출 지점에 넣으면 결과 화면에서 모두 해당 꾸미기 토큰을 받습니다", "Nộp vào điểm thu hồi, mọi người nhận token trang phục tương ứng khi tổng kết",
"提交点", "Extraction", "納品所", "추출 지점", "Điểm nộp",
"提交点 {0}", "Extraction {0}", "納品所 {0}", "추출 지점 {0}", "Điểm nộp {0}",
"提交点和卡车不受距离限制", "Extraction points and truck ignore distance limit", "納品所とトラックは距離制限なし", "추출 지점과 트럭은 거리 제한 없음", "Điểm nộp và xe tải không giới hạn khoảng cách",
"跳跃高度", "Jump height", "ジャンプ高さ", "점프 높이", "Độ cao nhảy",
"透视", "ESP", "ESP", "ESP", "ESP",
"推车", "Cart", "カート", "카트", "Xe đẩy",
"推车 {0}", "Cart {0}", "カート {0}", "카트 {0}", "Xe đẩy {0}",
"拖动时先预览数值，松开鼠标后再平滑缩放", "Drag to preview the value; the UI rescales smoothly when you release", "ドラッグ中は数値のみ表示、離すとなめらかに拡大縮小", "드래그 중엔 값만 미리 보고, 놓으면 부드럽게 크기 변경", "Kéo để xem trước, thả chuột thì giao diện co giãn mượt",
"外观", "Appearance", "外観", "외형", "Ngoại hình",
"玩家", "Players", "プレイヤー", "플레이어", "Người chơi",
"玩家列表", "Player list", "プレイヤー一覧", "플레이어 목록", "Danh sách người chơi",
"未设置", "Not set", "未設定", "미설정", "Chưa đặt",
"未在房间", "Not in room", "部屋にいません", "방에 없음", "Không ở trong phòng",
"未在游戏中", "Not in game", "ゲーム中ではありません", "게임 중 아님", "Không trong trận",
"未装模组", "No mod", "MOD未導入", "모드 미설치", "Chưa cài mod",
"我传过去", "Go to them", "自分がTP", "내가 이동", "Tôi dịch chuyển đến",
"我过去", "Go there", "自分が行く", "내가 가기", "Tôi đến đó",
"我面前", "In front of me", "目の前", "내 앞", "Trước mặt tôi",
"无敌", "God mode", "無敵", "무적", "Bất tử",
"无抖动", "No shake", "ブレなし", "흔들림 없음", "Không rung",
"无后座", "No recoil", "反動なし", "반동 없음", "Không giật",
"无限体力", "Infinite stamina", "スタミナ無限", "무한 스태미나", "Thể lực vô hạn",
"无限跳跃", "Infinite jump", "無限ジャンプ", "무한 점프", "Nhảy vô hạn",
"午夜蓝", "Midnight blue", "ミッドナイトブルー", "미드나잇 블루", "Xanh nửa đêm",
"武器", "Weapons", "武器", "무기", "Vũ khí",
"武器 / 道具", "Weapons / Items", "武器 / アイテム", "무기 / 아이템", "Vũ khí / Vật phẩm",
"武器/物品", "Weapons/Items", "武器/アイテム", "무기/아이템", "Vũ khí/Vật phẩm",
"稀有代币箱", "Rare token box", "レアトークン箱", "희귀 토큰 상자", "Hộp token hiếm",
"先关掉「锁定卡车」再强制发车", "Turn off \"Lock truck\" before forcing departure", "先に「トラックをロック」をOFFにしてください", "「트럭 잠금」을 먼저 끄고 강제 출발하세요", "Hãy tắt \"Khóa xe tải\" trước khi ép xuất phát",
"显示内容", "Show", "表示内容", "표시 항목", "Nội dung hiển thị",
"虚空循环", "Void loop", "奈落ループ", "공허 루프", "Lặp hư không",
"需要房主给你共享主机后才能使用透视。", "ESP requires shared host from the owner.", "ESPはオーナーから共有ホストを付与されると使用可能です。", "방장이 공유 호스트를 부여해야 ESP 사용 가능.", "Cần chủ phòng cho host chia sẻ mới dùng được ESP.",
"选择目标玩家", "Select target player", "対象プレイヤーを選択", "대상 플레이어 선택", "Chọn người chơi mục tiêu",
"选择物品", "Select item", "アイテムを選択", "아이템 선택", "Chọn vật phẩm",
"一次性操作", "One-time actions", "単発操作", "1회성 작업", "Thao tác một lần",
"一直把他传到你面前 1 米，并锁住翻滚站不起来", "Keeps them 1 m in front of you, stuck tumbling", "常に目の前1mにTPし、転倒状態で固定", "계속 내 앞 1m로 이동시키고 구르기 고정해 못 일어남", "Liên tục kéo họ đến cách bạn 1 m, khóa lăn không đứng dậy được",
"一直摔倒翻滚，站不起来", "Keeps tumbling, can't stand up", "転倒し続けて立てない", "계속 넘어져 구르며 못 일어남", "Liên tục ngã lăn, không đứng dậy được",
"移动 / 冲刺 / 蹲行 / 跳跃高度 / 翻滚冲刺", "Move / Sprint / Crouch / Jump height / Tumble launch", "移動 / ダッシュ / しゃがみ / ジャンプ高さ / 転がりダッシュ", "이동 / 달리기 / 앉아 이동 / 점프 높이 / 구르기 돌진", "Di chuyển / Chạy nhanh / Đi cúi / Độ cao nhảy / Lăn lướt",
"移动参数", "Movement", "移動パラメータ", "이동 설정", "Thông số di chuyển",
"移动速度", "Move speed", "移動速度", "이동 속도", "Tốc độ di chuyển",
"已给 {0} 房主权限（{1}）", "Made {0} co-owner ({1})", "{0} を共同オーナーにしました（{1}）", "{0}에게 공동 방장 부여 ({1})", "Đã cấp đồng chủ cho {0} ({1})",
"已给 {0} 共享主机（{1}）", "Gave {0} shared host ({1})", "{0} に共有ホストを付与（{1}）", "{0}님에게 공유 호스트 부여 ({1})", "Đã cho {0} host chia sẻ ({1})",
"已过期", "Expired", "期限切れ", "만료됨", "Đã hết hạn",
"已恢复默认（还没保存，要保存请再点「保存配置」）", "Defaults restored (not saved; click \"Save config\")", "初期化しました（未保存。「設定を保存」で保存）", "기본값 복원됨 (미저장, 「설정 저장」을 눌러 저장)", "Đã khôi phục mặc định (chưa lưu, bấm \"Lưu cấu hình\" để lưu)",
"已取消 {0} 的房主权限", "Revoked co-owner from {0}", "{0} の共同オーナーを解除しました", "{0}의 공동 방장 해제", "Đã thu hồi đồng chủ của {0}",
"已取消 {0} 的共享主机", "Revoked shared host from {0}", "{0} の共有ホストを解除", "{0}님의 공유 호스트 해제됨", "Đã thu hồi host chia sẻ của {0}",
"已锁定  ", "Locked  ", "ロック中  ", "잠김  ", "Đã khóa  ",
"已踢出 {0}", "Kicked {0}", "{0} をキック", "{0} 추방됨", "Đã kick {0}",
"已选 {0} / {1}", "Selected {0} / {1}", "選択 {0} / {1}", "{0} / {1} 선택됨", "Đã chọn {0} / {1}",
"已永久封禁 {0}", "Permanently banned {0}", "{0} を永久BAN", "{0} 영구 차단됨", "Đã cấm vĩnh viễn {0}",
"樱花粉", "Sakura pink", "サクラピンク", "벚꽃 핑크", "Hồng anh đào",
"永久", "Permanent", "永久", "영구", "Vĩnh viễn",
"永久翻滚", "Perma-tumble", "永久転倒", "영구 구르기", "Lăn vĩnh viễn",
"永久封禁", "Permaban", "永久BAN", "영구 차단", "Cấm vĩnh viễn",
"语言", "Language", "言語", "언어", "Ngôn ngữ",
"语言 · 配色 · 快捷键 · 保存配置", "Language · Theme · Hotkeys · Save", "言語 · 配色 · ショートカット · 設定保存", "언어 · 색상 · 단축키 · 설정 저장", "Ngôn ngữ · Màu sắc · Phím tắt · Lưu cấu hình",
"原主机离开，房间由 {0} 接管", "Host left, {0} took over the room", "ホストが退出、{0} が部屋を引き継ぎました", "호스트가 나가서 {0}이(가) 방을 이어받았습니다", "Chủ máy đã rời, {0} tiếp quản phòng",
"原主机离开，房间由共享主机 {0} 接管", "Host left, shared host {0} took over", "元ホストが退出、共有ホスト {0} が引き継ぎ", "원래 호스트 퇴장, 공유 호스트 {0}님이 인계", "Host cũ đã rời, host chia sẻ {0} tiếp quản phòng",
"再点一次确认", "Click again to confirm", "もう一度押して確定", "한 번 더 눌러 확인", "Bấm lần nữa để xác nhận",
"在玩家面前 0.5 米放一只尖啸者一直贴着他；玩家死后尖啸者跟着死并删除，不会复活", "Puts an Upscream 0.5 m in front of the player, clinging to them; it dies and is removed with them, no revive", "プレイヤーの0.5m前にUpscreamを張り付かせる。死亡時はUpscreamも死亡・削除され復活しない", "플레이어 앞 0.5m에 Upscream을 붙여 둠; 플레이어 사망 시 Upscream도 죽고 삭제, 부활 안 함", "Đặt một Upscream cách người chơi 0,5 m và luôn bám theo; người chơi chết thì Upscream chết theo và bị xóa, không hồi sinh",
"暂无", "None", "なし", "없음", "Chưa có",
"这些开关只影响你自己", "These toggles only affect you", "これらは自分にのみ影響", "이 설정은 나에게만 적용", "Các công tắc này chỉ ảnh hưởng bạn",
"这一页需要房主或房主权限。", "This page needs owner or co-owner rights.", "このページにはオーナーか共同オーナー権限が必要です。", "이 페이지는 방장 또는 공동 방장 권한이 필요합니다.", "Trang này cần quyền chủ phòng hoặc đồng chủ.",
"这一页只有房主能用。", "This page is owner-only.", "このページはオーナー専用です。", "이 탭은 방장만 사용 가능.", "Chỉ chủ phòng dùng được trang này.",
"只改你手上正拿着的枪，松手后恢复", "Only affects the gun in hand; reverts when dropped", "手に持っている銃のみ変更、手放すと元に戻る", "들고 있는 총에만 적용, 놓으면 복원", "Chỉ áp dụng súng đang cầm, thả ra sẽ khôi phục",
"只有房主能用（标了“全局”的对全场生效）", "Owner only (\"Global\" ones affect everyone)", "オーナー専用（「全体」は全員に適用）", "방장 전용 (\"전역\" 표시 항목은 전체 적용)", "Chỉ chủ phòng dùng được (mục \"Toàn cục\" áp dụng cả phòng)",
"只有开房间的房主能给权限", "Only the room creator can grant rights", "権限を付与できるのは部屋を作ったオーナーだけです", "권한은 방을 만든 방장만 줄 수 있습니다", "Chỉ người tạo phòng mới cấp được quyền",
"主机端挡掉伤害并自动回血", "Host blocks damage and auto-heals", "ホスト側でダメージを防ぎ自動回復", "호스트 측에서 피해 차단 및 자동 회복", "Host chặn sát thương và tự hồi máu",
"状态", "Status", "状態", "상태", "Trạng thái",
"紫罗兰", "Violet", "バイオレット", "바이올렛", "Tím violet",
"自动", "Auto", "自動", "자동", "Tự động",
"自杀复活循环", "Death loop", "自殺復活ループ", "자살 부활 루프", "Lặp chết - hồi sinh",
"自身", "Self", "自分", "자신", "Bản thân",
"自身页的所有开关和数值、透视设置、界面缩放", "All Self page toggles and values, ESP settings, UI scale", "自分ページの全スイッチと数値、ESP設定、UIスケール", "자신 탭의 모든 설정·수치, ESP 설정, UI 크기", "Mọi công tắc và giá trị trang Bản thân, cài đặt ESP, tỉ lệ giao diện",
"总开关", "Master switch", "マスタースイッチ", "마스터 스위치", "Công tắc chính",
"最远 {0} 米", "Max {0} m", "最大 {0} m", "최대 {0}m", "Tối đa {0} m",
"只有房主能用，这些开关只影响你自己", "Owner only. These switches only affect you", "オーナー専用。これらのスイッチは自分だけに影響します", "방장 전용. 이 설정은 자신에게만 적용됩니다", "Chỉ chủ phòng dùng được. Các công tắc này chỉ ảnh hưởng bản thân",
"身份 · 共享主机 · 踢封 · 传送 · 惩罚 · 控制", "Roles · shared host · kick/ban · teleport · punish · control", "権限 · 共有ホスト · キック/BAN · テレポート · お仕置き · 操作", "권한 · 공유 호스트 · 추방/차단 · 텔레포트 · 처벌 · 조작", "Quyền · host chia sẻ · đuổi/cấm · dịch chuyển · trừng phạt · điều khiển",
"卡车 · 房间 · 全局 · 提交点 · 怪物 · 生成 · 局内", "Truck · room · global · extraction · monsters · spawn · in-level", "トラック · 部屋 · 全体 · 納品所 · モンスター · 生成 · ゲーム内", "트럭 · 방 · 전역 · 추출 지점 · 몬스터 · 생성 · 게임 내", "Xe tải · phòng · toàn cục · điểm nộp · quái · tạo · trong trận",
"僵硬", "Rigid", "硬直", "경직", "Cứng người",
"被打、被砸、被怪物打都会保持站立，不会被击倒", "Stay on your feet when hit, smashed or attacked by monsters; no knock-down", "殴られても潰されてもモンスターに攻撃されても倒れません", "맞거나 깔리거나 몬스터에게 맞아도 쓰러지지 않습니다", "Bị đánh, bị đè hay bị quái tấn công vẫn đứng vững, không bị ngã",
"抓取", "Grab", "つかみ", "잡기", "Nắm",
"只改你自己的抓取", "Only changes your own grab", "自分のつかみのみ変更", "자신의 잡기만 변경", "Chỉ đổi cách nắm của bạn",
"无限抓取范围", "Infinite grab range", "つかみ範囲無限", "무한 잡기 범위", "Tầm nắm vô hạn",
"隔很远也能抓起东西", "Grab things from very far away", "遠く離れていても掴めます", "아주 멀리서도 물건을 잡을 수 있습니다", "Nắm đồ từ rất xa",
"无限抓取力量", "Infinite grab strength", "つかみ力無限", "무한 잡기 힘", "Sức nắm vô hạn",
"再重的东西也能轻松拎起来、转动", "Lift and rotate even the heaviest objects with ease", "どんなに重い物も軽々持ち上げて回せます", "아무리 무거운 물건도 가볍게 들고 돌릴 수 있습니다", "Nhấc và xoay được cả vật nặng nhất",
"翅膀常显", "Always show wings", "翼を常に表示", "날개 항상 표시", "Luôn hiện cánh",
"翻滚翅膀一直显示，所有人都能看到（没装模组的人也行）", "Keep the tumble wings visible; everyone sees them (even without the mod)", "翼を常に表示し、全員に見えます（MOD未導入でもOK）", "구르기 날개를 계속 표시하며 모두가 볼 수 있습니다 (모드 없어도 가능)", "Cánh lúc lăn luôn hiện, ai cũng thấy (kể cả người không cài mod)",
"自定义瞳孔", "Custom pupils", "瞳孔をカスタム", "눈동자 사용자 설정", "Đồng tử tùy chỉnh",
"打开后下面的瞳孔大小生效，所有人都能看到", "Applies the pupil size below; everyone sees it", "オンにすると下の瞳孔サイズが有効になり、全員に見えます", "켜면 아래 눈동자 크기가 적용되며 모두가 볼 수 있습니다", "Bật để áp dụng cỡ đồng tử bên dưới, ai cũng thấy",
"瞳孔大小", "Pupil size", "瞳孔サイズ", "눈동자 크기", "Cỡ đồng tử",
"所有物体、怪物、玩家失重漂浮（没装模组的玩家头顶会出现零重力球，他们可以自己开关，球只有在你关掉全局零重力后才消失）", "Everything floats: objects, monsters, players. Players without the mod get a zero-gravity orb above their head that they can switch on or off themselves; the orb only disappears when you turn global zero gravity off", "全ての物体・モンスター・プレイヤーが無重力になります。MOD未導入のプレイヤーの頭上には無重力オーブが出て、本人がオン/オフできます。オーブは全体無重力をオフにした時だけ消えます", "모든 물체·몬스터·플레이어가 무중력이 됩니다. 모드 없는 플레이어 머리 위에 무중력 구슬이 생기며 본인이 켜고 끌 수 있고, 전역 무중력을 끌 때만 사라집니다", "Mọi vật, quái và người chơi đều lơ lửng. Người chơi không cài mod có quả cầu không trọng lực trên đầu, tự bật/tắt được; quả cầu chỉ biến mất khi bạn tắt không trọng lực toàn cục",
"远程激活，同一时间只能激活一个", "Activate remotely; only one can be active at a time", "リモートで起動。同時に起動できるのは1つだけ", "원격 활성화, 동시에 하나만 활성화 가능", "Kích hoạt từ xa, mỗi lần chỉ một điểm",
"激活", "Activate", "起動", "활성화", "Kích hoạt",
"未激活", "Inactive", "未起動", "비활성", "Chưa kích hoạt",
"已激活", "Active", "起動中", "활성화됨", "Đã kích hoạt",
"已提交", "Submitted", "納品済み", "제출 완료", "Đã nộp",
"商店和发车等待期间不能刷怪", "Monsters can't be spawned in the shop or while waiting for the truck to depart", "ショップとトラック出発待ちの間はモンスターを出せません", "상점과 트럭 출발 대기 중에는 몬스터를 소환할 수 없습니다", "Không thể tạo quái ở cửa hàng hoặc khi chờ xe tải xuất phát",
"现在不能激活这个提交点（同一时间只能激活一个）", "Can't activate this extraction point now (only one at a time)", "今はこの納品所を起動できません（同時に1つだけ）", "지금은 이 추출 지점을 활성화할 수 없습니다 (동시에 하나만)", "Không thể kích hoạt điểm nộp này lúc này (mỗi lần chỉ một)",
"颜色", "Colors", "色", "색상", "Màu sắc",
"点色块修改，红绿蓝各拖一下", "Click Edit and drag the R, G, B sliders", "「変更」を押して R・G・B を調整", "수정을 눌러 R·G·B를 조절하세요", "Bấm Sửa rồi kéo thanh R, G, B",
"修改", "Edit", "変更", "수정", "Sửa",
"收起", "Collapse", "閉じる", "접기", "Thu gọn",
"恢复默认", "Reset", "デフォルトに戻す", "기본값", "Đặt lại",
"共享主机名字", "Shared host name", "共有ホスト名", "공유 호스트 이름", "Tên host chia sẻ",
"房主权限名字", "Co-owner name", "共同オーナー名", "공동 방장 이름", "Tên đồng chủ phòng",
"发射武器子弹", "Fire weapon bullets", "武器の弾を発射", "무기 총알 발사", "Bắn đạn vũ khí",
"麻醉枪效果", "Tranq gun effect", "麻酔銃の効果", "마취총 효과", "Hiệu ứng súng gây mê",
"一直处于麻醉状态：瞳孔放大、倒地站不起来，直到关闭", "Stays sedated: dilated pupils and can't get up, until switched off", "ずっと麻酔状態：瞳孔が開き、倒れて起き上がれない（オフにするまで）", "계속 마취 상태: 동공이 커지고 쓰러져 일어나지 못함 (끌 때까지)", "Luôn bị gây mê: đồng tử giãn, ngã không đứng dậy được, đến khi tắt",
"翻滚无人机效果", "Roll drone effect", "ロールドローンの効果", "회전 드론 효과", "Hiệu ứng drone lăn",
"一直被翻滚无人机带着滚，直到关闭", "Keeps rolling like under a Roll Drone, until switched off", "ロールドローンに転がされ続ける（オフにするまで）", "회전 드론에 계속 굴려짐 (끌 때까지)", "Liên tục bị lăn như drone lăn, đến khi tắt",
"电击枪效果", "Stun gun effect", "スタン銃の効果", "전기 충격총 효과", "Hiệu ứng súng điện",
"一直被电击：抽搐、倒地站不起来，直到关闭", "Keeps getting shocked: twitching and can't get up, until switched off", "ずっと感電：痙攣して起き上がれない（オフにするまで）", "계속 감전: 경련하며 일어나지 못함 (끌 때까지)", "Liên tục bị điện giật: co giật, không đứng dậy được, đến khi tắt",
"冲击枪效果", "Pulse gun effect", "パルス銃の効果", "펄스총 효과", "Hiệu ứng súng xung kích",
"一直被冲击弹开，直到关闭", "Keeps getting blasted away, until switched off", "ずっと衝撃で弾き飛ばされる（オフにするまで）", "계속 충격으로 튕겨나감 (끌 때까지)", "Liên tục bị hất văng, đến khi tắt",
"发射子弹", "Fire bullets", "弾を発射", "총알 발사", "Bắn đạn",
"按快捷键从准星处发射所选武器的子弹，按住连发；只能选一种", "Press the hotkey to fire the selected weapon's bullets from your crosshair; hold to repeat. Only one weapon at a time", "ホットキーで選んだ武器の弾を照準位置から発射。押しっぱなしで連射。選べるのは1種類のみ", "단축키로 선택한 무기의 총알을 조준점에서 발사, 누르고 있으면 연사. 한 종류만 선택 가능", "Nhấn phím tắt để bắn đạn của vũ khí đã chọn từ tâm ngắm, giữ để bắn liên tục. Chỉ chọn được một loại",
"发射快捷键", "Fire hotkey", "発射ホットキー", "발사 단축키", "Phím bắn",
"没找到武器：{0}", "Weapon not found: {0}", "武器が見つかりません：{0}", "무기를 찾을 수 없음: {0}", "Không tìm thấy vũ khí: {0}",
"场景还没加载完，稍后再刷怪", "The scene isn't ready yet, try spawning again shortly", "シーンの読み込みが完了していません。少し待ってから生成してください", "장면이 아직 로드되지 않았습니다. 잠시 후 다시 소환하세요", "Cảnh chưa tải xong, hãy thử gọi quái lại sau giây lát",
"还没有读到怪物数据，进入一次关卡后就能刷", "No enemy data yet; enter a level once and you can spawn", "敵データがまだありません。一度ステージに入ると生成できます", "아직 몬스터 데이터가 없습니다. 레벨에 한 번 들어가면 소환할 수 있어요", "Chưa có dữ liệu quái, vào màn chơi một lần là gọi được",
"手枪", "Handgun", "ハンドガン", "권총", "Súng lục",
"左轮手枪", "Revolver", "リボルバー", "리볼버", "Súng lục ổ xoay",
"霰弹枪", "Shotgun", "ショットガン", "산탄총", "Súng shotgun",
"麻醉枪", "Tranq Gun", "麻酔銃", "마취총", "Súng gây mê",
"电击弩", "Boltzap", "ボルトザップ", "기절 석궁", "Nỏ điện Boltzap",
"脉冲手枪", "Pulse Pistol", "パルスピストル", "펄스총", "Súng xung kích",
"光子爆能枪", "Photon Blaster", "フォトンブラスター", "광자총", "Súng photon",
"零重力法杖", "Zero Gravity Staff", "無重力スタッフ", "무중력봉", "Trượng không trọng lực",
"虚空法杖", "Void Staff", "ヴォイドスタッフ", "공허봉", "Trượng hư không",
"翻滚法杖", "Roll Staff", "ロールスタッフ", "굴림봉", "Trượng lăn",
"没找到这个关卡", "Level not found", "このステージが見つかりません", "이 레벨을 찾을 수 없습니다", "Không tìm thấy màn chơi này",
"只有房主的电脑能切换关卡", "Only the host's PC can switch levels", "ステージを切り替えられるのはホストのPCだけです", "레벨은 방장 컴퓨터에서만 바꿀 수 있습니다", "Chỉ máy của chủ phòng mới đổi được màn chơi",
"正在切换关卡，请稍等", "A level change is in progress, please wait", "ステージ切り替え中です。しばらくお待ちください", "레벨 전환 중입니다. 잠시만 기다려 주세요", "Đang chuyển màn chơi, vui lòng chờ",
"现在不在游戏里，不能切换关卡", "Not in a game right now, can't switch levels", "今はゲーム中ではないため、ステージを切り替えられません", "지금은 게임 중이 아니라서 레벨을 바꿀 수 없습니다", "Hiện không ở trong ván chơi nên không đổi được màn",
"当前关卡还没加载完，稍后再试", "The current level is still loading, try again shortly", "現在のステージはまだ読み込み中です。少し待ってからお試しください", "현재 레벨이 아직 로딩 중입니다. 잠시 후 다시 시도하세요", "Màn hiện tại chưa tải xong, hãy thử lại sau giây lát",
"大头庄园", "Headman Manor", "ヘッドマン邸", "헤드맨 저택", "Dinh thự Headman",
"麦克雅内克科研站", "McJannek Station", "マクヤネック・ステーション", "맥자넥 연구소", "Trạm McJannek",
"人类艺术博物馆", "Museum of Human Art", "人類美術館", "인간 예술 박물관", "Bảo tàng Nghệ thuật Nhân loại",
"迅帚学院", "Swiftbroom Academy", "スウィフトブルーム・アカデミー", "스위프트브룸 학교", "Học viện Swiftbroom",
"日石谷度假村", "Sunstone Valley Resort", "サンストーン・バレー・リゾート", "선스톤 밸리 리조트", "Khu nghỉ dưỡng Sunstone Valley",
"服务站", "Service Station", "サービスステーション", "주유소", "Trạm dịch vụ",
"废品竞技场", "Disposal Arena", "処分アリーナ", "폐경기장", "Đấu trường xử lý rác",
"卡车大厅", "Truck Lobby", "トラックのロビー", "트럭 로비", "Sảnh xe tải",
"关卡", "Level", "ステージ", "레벨", "Màn chơi",
"商店", "Shop", "ショップ", "상점", "Cửa hàng",
"竞技场", "Arena", "アリーナ", "경기장", "Đấu trường",
"当前关卡", "Current level", "現在のステージ", "현재 레벨", "Màn hiện tại",
"等级 {0}", "Level {0}", "レベル {0}", "레벨 {0}", "Cấp {0}",
"重新加载本关卡", "Reload this level", "このステージを再読み込み", "이 레벨 다시 불러오기", "Tải lại màn này",
"重新加载的就是现在这个关卡，不会随机换图", "Reloads exactly this level, no random map", "今いるこのステージをそのまま再読み込みします（ランダムには変わりません）", "지금 이 레벨을 그대로 다시 불러옵니다 (무작위로 바뀌지 않음)", "Tải lại đúng màn này, không đổi bản đồ ngẫu nhiên",
"等级", "Level number", "レベル", "레벨", "Cấp độ",
"切换关卡或重新加载时一起生效", "Applied together when switching or reloading", "ステージ切り替えや再読み込みと同時に反映されます", "레벨을 바꾸거나 다시 불러올 때 함께 적용됩니다", "Áp dụng cùng lúc khi đổi màn hoặc tải lại",
"同时设置等级", "Also set the level number", "レベルも同時に設定", "레벨 번호도 함께 설정", "Đặt luôn cấp độ",
"打开后，下面的等级会跟着一起改", "When on, the level number below is changed too", "オンにすると、下のレベルも一緒に変更されます", "켜면 아래 레벨 번호도 함께 바뀝니다", "Khi bật, cấp độ bên dưới cũng được đổi",
"点两次切换，所有人会一起过去", "Click twice to switch; everyone goes along", "2回クリックで切り替え。全員が一緒に移動します", "두 번 눌러 전환합니다. 모두 함께 이동합니다", "Bấm hai lần để chuyển, mọi người cùng qua",
"当前", "Current", "現在", "현재", "Hiện tại",
"切换", "Switch", "切り替え", "전환", "Chuyển",
"存档", "Saves", "セーブ", "저장 파일", "Bản lưu",
"仅房主 · 读取 · 保存 · 重命名 · 备份", "Host only · load · save · rename · backup", "ホスト専用 · 読み込み · 保存 · 名前変更 · バックアップ", "방장 전용 · 불러오기 · 저장 · 이름 변경 · 백업", "Chỉ chủ phòng · tải · lưu · đổi tên · sao lưu",
"卡车 · 房间 · 全局 · 提交点 · 怪物 · 生成 · 局内 · 关卡", "Truck · room · global · extraction · monsters · spawn · in-game · level", "トラック · ルーム · 全体 · 納品所 · モンスター · 生成 · ゲーム内 · ステージ", "트럭 · 방 · 전체 · 제출 지점 · 몬스터 · 소환 · 게임 내 · 레벨", "Xe tải · phòng · toàn cục · điểm nộp · quái · tạo · trong ván · màn chơi",
"存档只有开房间的房主能管理，房主权限也不行。", "Only the room's host can manage saves; co-owners can't either.", "セーブを管理できるのはルームを開いたホストだけです。ホスト権限でも不可です。", "저장 파일은 방을 연 방장만 관리할 수 있습니다. 방장 권한으로도 안 됩니다.", "Chỉ chủ phòng mới quản lý được bản lưu, quyền chủ phòng cũng không được.",
"自动存档", "Auto save", "オートセーブ", "자동 저장", "Tự động lưu",
"退出房间或关闭游戏时，会自动保存当前存档", "The current save is saved automatically when you leave the room or close the game", "ルームを出るかゲームを閉じると、現在のセーブが自動で保存されます", "방을 나가거나 게임을 끌 때 현재 저장 파일이 자동으로 저장됩니다", "Bản lưu hiện tại tự động được lưu khi rời phòng hoặc tắt game",
"已暂停  ", "Paused  ", "一時停止中  ", "일시 중지됨  ", "Đã tạm dừng  ",
"为了不把坏数据写进存档，出问题后不会自动存档。可以先恢复备份，或者确认没事后手动恢复。", "To avoid writing bad data into the save, auto save stops after a problem. Restore a backup, or resume it yourself once you're sure it's fine.", "不正なデータをセーブに書き込まないよう、問題が起きるとオートセーブは止まります。バックアップを復元するか、問題がないと確認してから再開してください。", "잘못된 데이터가 저장 파일에 기록되지 않도록, 문제가 생기면 자동 저장이 멈춥니다. 백업을 복원하거나, 문제없음을 확인한 뒤 직접 다시 켜세요.", "Để không ghi dữ liệu hỏng vào bản lưu, tự động lưu sẽ dừng khi có sự cố. Hãy khôi phục bản sao lưu, hoặc tự bật lại khi đã chắc chắn ổn.",
"忽略并恢复自动存档", "Ignore and resume auto save", "無視してオートセーブを再開", "무시하고 자동 저장 다시 켜기", "Bỏ qua và bật lại tự động lưu",
"正常", "Working", "正常", "정상", "Bình thường",
"上次自动存档：{0}", "Last auto save: {0}", "前回のオートセーブ：{0}", "마지막 자동 저장: {0}", "Lần tự động lưu gần nhất: {0}",
"当前存档：{0}", "Current save: {0}", "現在のセーブ：{0}", "현재 저장 파일: {0}", "Bản lưu hiện tại: {0}",
"无", "None", "なし", "없음", "Không có",
"手动备份保留数量", "Manual backups to keep", "手動バックアップの保持数", "수동 백업 보관 개수", "Số bản sao lưu thủ công giữ lại",
"立即保存当前存档", "Save current save now", "現在のセーブを今すぐ保存", "현재 저장 파일 지금 저장", "Lưu bản lưu hiện tại ngay",
"已保存", "Saved", "保存しました", "저장했습니다", "Đã lưu",
"刷新列表", "Refresh list", "一覧を更新", "목록 새로고침", "Làm mới danh sách",
"没有找到存档", "No saves found", "セーブが見つかりません", "저장 파일이 없습니다", "Không tìm thấy bản lưu",
"存档文件已经不存在，只剩备份", "The save file is gone; only backups remain", "セーブファイルは存在せず、バックアップだけが残っています", "저장 파일은 없고 백업만 남아 있습니다", "Tệp bản lưu đã mất, chỉ còn bản sao lưu",
"这个存档读不出来", "This save can't be read", "このセーブは読み込めません", "이 저장 파일을 읽을 수 없습니다", "Không đọc được bản lưu này",
"等级 {0}  ·  {1}  ·  资金 ${2}K", "Level {0}  ·  {1}  ·  Money ${2}K", "レベル {0}  ·  {1}  ·  資金 ${2}K", "레벨 {0}  ·  {1}  ·  자금 ${2}K", "Cấp {0}  ·  {1}  ·  Tiền ${2}K",
"保存时间：{0}", "Saved at: {0}", "保存日時：{0}", "저장 시각: {0}", "Thời gian lưu: {0}",
"最后一次存档时在场的玩家：{0}", "Players present at the last save: {0}", "最後に保存したときにいたプレイヤー：{0}", "마지막 저장 때 있던 플레이어: {0}", "Người chơi có mặt ở lần lưu cuối: {0}",
"读取", "Load", "読み込み", "불러오기", "Tải",
"已读取存档，所有人会一起进入", "Save loaded; everyone is going in together", "セーブを読み込みました。全員が一緒に移動します", "저장 파일을 불러왔습니다. 모두 함께 이동합니다", "Đã tải bản lưu, mọi người cùng vào",
"重命名", "Rename", "名前変更", "이름 변경", "Đổi tên",
"备份", "Back up", "バックアップ", "백업", "Sao lưu",
"已备份", "Backed up", "バックアップしました", "백업했습니다", "Đã sao lưu",
"恢复备份", "Restore backup", "バックアップを復元", "백업 복원", "Khôi phục sao lưu",
"新名字", "New name", "新しい名前", "새 이름", "Tên mới",
"确定", "OK", "決定", "확인", "Đồng ý",
"取消", "Cancel", "キャンセル", "취소", "Hủy",
"确认", "Confirm", "確認", "확인", "Xác nhận",
"重置", "Reset", "リセット", "재설정", "Đặt lại",
"确定", "Apply", "適用", "적용", "Áp dụng",
"拖动预览", "Drag to preview", "ドラッグでプレビュー", "드래그하여 미리보기", "Kéo để xem trước",
"当前金钱", "Current money", "現在の所持金", "현재 자금", "Tiền hiện tại",
"拖动预览，双击金额输入，点确定生效", "Drag to preview, double-click amount to input, click Apply to take effect", "ドラッグでプレビュー、金額をダブルクリックして入力、適用で反映", "드래그 미리보기, 금액 더블클릭 입력, 적용 클릭하여 적용", "Kéo để xem, nhấp đúp số tiền để nhập, bấm Áp dụng để có hiệu lực",
"已重命名", "Renamed", "名前を変更しました", "이름을 바꿨습니다", "Đã đổi tên",
"选择要恢复的备份", "Choose a backup to restore", "復元するバックアップを選択", "복원할 백업을 선택하세요", "Chọn bản sao lưu để khôi phục",
"选择", "Choose", "選択", "선택", "Chọn",
"还有 {0} 个更早的备份没有列出", "{0} older backups are not listed", "さらに古いバックアップが {0} 件あります（非表示）", "더 오래된 백업 {0}개는 표시하지 않았습니다", "Còn {0} bản sao lưu cũ hơn chưa liệt kê",
"确定用这个备份替换存档「{0}」吗？", "Replace save \"{0}\" with this backup?", "このバックアップでセーブ「{0}」を置き換えますか？", "이 백업으로 저장 파일 \"{0}\"을(를) 교체할까요?", "Thay bản lưu \"{0}\" bằng bản sao lưu này?",
"替换前会先把现在的存档留一份，叫「还原前的存档」。", "Before replacing, the current save is kept as \"Before restore\".", "置き換える前に、現在のセーブを「復元前のセーブ」として残します。", "교체하기 전에 현재 저장 파일을 \"복원 전 저장 파일\"로 남겨 둡니다.", "Trước khi thay, bản lưu hiện tại được giữ lại với tên \"Trước khi khôi phục\".",
"这是正在玩的存档，恢复后会马上重新读取，并重新加载关卡。", "This is the save in use; after restoring it is reloaded right away and the level restarts.", "これは今プレイ中のセーブです。復元後すぐに読み込み直し、ステージも再読み込みされます。", "지금 플레이 중인 저장 파일입니다. 복원하면 바로 다시 불러오고 레벨도 다시 로드됩니다.", "Đây là bản lưu đang chơi; sau khi khôi phục sẽ tải lại ngay và màn chơi được tải lại.",
"确认恢复", "Confirm restore", "復元する", "복원 확인", "Xác nhận khôi phục",
"返回", "Back", "戻る", "뒤로", "Quay lại",
"已恢复备份", "Backup restored", "バックアップを復元しました", "백업을 복원했습니다", "Đã khôi phục bản sao lưu",
"自动备份（上一次存档前）", "Auto backup (before the last save)", "自動バックアップ（前回の保存前）", "자동 백업 (마지막 저장 전)", "Sao lưu tự động (trước lần lưu gần nhất)",
"手动备份", "Manual backup", "手動バックアップ", "수동 백업", "Sao lưu thủ công",
"还原前的存档", "Before restore", "復元前のセーブ", "복원 전 저장 파일", "Trước khi khôi phục",
"旧备份 #{0}", "Old backup #{0}", "古いバックアップ #{0}", "이전 백업 #{0}", "Bản sao lưu cũ #{0}",
"只有房主能保存存档", "Only the host can save", "セーブできるのはホストだけです", "저장은 방장만 할 수 있습니다", "Chỉ chủ phòng mới lưu được",
"当前关卡还没加载完，稍后再存", "The current level is still loading, save again shortly", "現在のステージは読み込み中です。少し待ってから保存してください", "현재 레벨이 아직 로딩 중입니다. 잠시 후 다시 저장하세요", "Màn hiện tại chưa tải xong, hãy lưu lại sau giây lát",
"保存失败：{0}", "Save failed: {0}", "保存に失敗しました：{0}", "저장 실패: {0}", "Lưu thất bại: {0}",
"只有房主能读取存档", "Only the host can load a save", "セーブを読み込めるのはホストだけです", "저장 파일은 방장만 불러올 수 있습니다", "Chỉ chủ phòng mới tải được bản lưu",
"现在不在游戏里，不能读取存档", "Not in a game right now, can't load a save", "今はゲーム中ではないため、セーブを読み込めません", "지금은 게임 중이 아니라서 저장 파일을 불러올 수 없습니다", "Hiện không ở trong ván chơi nên không tải được bản lưu",
"这个存档文件不存在，先恢复备份", "This save file doesn't exist, restore a backup first", "このセーブファイルは存在しません。先にバックアップを復元してください", "이 저장 파일이 없습니다. 먼저 백업을 복원하세요", "Tệp bản lưu này không tồn tại, hãy khôi phục sao lưu trước",
"这个存档读不出来，先恢复备份", "This save can't be read, restore a backup first", "このセーブは読み込めません。先にバックアップを復元してください", "이 저장 파일을 읽을 수 없습니다. 먼저 백업을 복원하세요", "Không đọc được bản lưu này, hãy khôi phục sao lưu trước",
"读取存档出错：{0}", "Error loading the save: {0}", "セーブの読み込みでエラー：{0}", "저장 파일을 불러오는 중 오류: {0}", "Lỗi khi tải bản lưu: {0}",
"读取失败：{0}", "Load failed: {0}", "読み込みに失敗しました：{0}", "불러오기 실패: {0}", "Tải thất bại: {0}",
"只有房主能重命名存档", "Only the host can rename a save", "セーブの名前を変更できるのはホストだけです", "저장 파일 이름은 방장만 바꿀 수 있습니다", "Chỉ chủ phòng mới đổi tên được bản lưu",
"名字不能为空", "The name can't be empty", "名前を空にはできません", "이름은 비워 둘 수 없습니다", "Tên không được để trống",
"重命名失败：{0}", "Rename failed: {0}", "名前の変更に失敗しました：{0}", "이름 변경 실패: {0}", "Đổi tên thất bại: {0}",
"只有房主能备份存档", "Only the host can back up a save", "セーブをバックアップできるのはホストだけです", "저장 파일 백업은 방장만 할 수 있습니다", "Chỉ chủ phòng mới sao lưu được bản lưu",
"这个存档文件不存在", "This save file doesn't exist", "このセーブファイルは存在しません", "이 저장 파일이 없습니다", "Tệp bản lưu này không tồn tại",
"备份失败：{0}", "Backup failed: {0}", "バックアップに失敗しました：{0}", "백업 실패: {0}", "Sao lưu thất bại: {0}",
"只有房主能恢复备份", "Only the host can restore a backup", "バックアップを復元できるのはホストだけです", "백업 복원은 방장만 할 수 있습니다", "Chỉ chủ phòng mới khôi phục được sao lưu",
"这个备份文件不存在", "This backup file doesn't exist", "このバックアップファイルは存在しません", "이 백업 파일이 없습니다", "Tệp sao lưu này không tồn tại",
"恢复失败：{0}", "Restore failed: {0}", "復元に失敗しました：{0}", "복원 실패: {0}", "Khôi phục thất bại: {0}",
"当前存档文件读不出来", "The current save file can't be read", "現在のセーブファイルを読み込めません", "현재 저장 파일을 읽을 수 없습니다", "Không đọc được tệp bản lưu hiện tại",
"存档版本({0})比游戏新({1})", "Save version ({0}) is newer than the game ({1})", "セーブのバージョン({0})がゲーム({1})より新しいです", "저장 파일 버전({0})이 게임({1})보다 최신입니다", "Phiên bản bản lưu ({0}) mới hơn game ({1})",
"存档读不出来：{0}", "The save can't be read: {0}", "セーブを読み込めません：{0}", "저장 파일을 읽을 수 없음: {0}", "Không đọc được bản lưu: {0}",
"存档文件不存在，没能读进游戏", "The save file doesn't exist, it wasn't loaded into the game", "セーブファイルが存在せず、ゲームに読み込めませんでした", "저장 파일이 없어 게임에 불러오지 못했습니다", "Tệp bản lưu không tồn tại nên chưa tải vào game",
"自动存档出错：{0}", "Auto save error: {0}", "オートセーブでエラー：{0}", "자동 저장 오류: {0}", "Lỗi tự động lưu: {0}",
"传送 · 无限体力 · 外观人人可用，其余需要房主权限", "Teleport · infinite stamina · appearance for everyone, the rest needs Co-owner", "テレポート · スタミナ無限 · 外見は誰でも使用可、その他は共同オーナー権限が必要", "텔레포트 · 무한 스태미나 · 외형은 누구나, 나머지는 공동 방장 권한 필요", "Dịch chuyển · thể lực vô hạn · ngoại hình ai cũng dùng được, còn lại cần quyền Đồng chủ",
"显示物品、怪物、玩家、提交点", "Shows items, monsters, players and extraction points", "アイテム、モンスター、プレイヤー、納品所を表示", "아이템, 몬스터, 플레이어, 제출 지점 표시", "Hiện vật phẩm, quái, người chơi và điểm nộp",
"所有人可用  ", "Open to everyone  ", "全員が使えます  ", "누구나 사용 가능  ", "Ai cũng dùng được  ",
"传送自己、无限体力、外观。其余功能需要房主给房主权限。", "Teleport yourself, infinite stamina and appearance. The other features need Co-owner permission from the host.", "自分のテレポート、スタミナ無限、外見。その他の機能はホストから共同オーナー権限をもらう必要があります。", "자신 텔레포트, 무한 스태미나, 외형. 나머지 기능은 방장에게 공동 방장 권한을 받아야 합니다.", "Dịch chuyển bản thân, thể lực vô hạn và ngoại hình. Các tính năng khác cần chủ phòng cấp quyền Đồng chủ.",
"全员阵亡：存档已保留，回到本关开始时重新挑战", "Everyone died: the save is kept, going back to the start of this level to try again", "全員が倒れました：セーブは残したまま、このステージの開始時に戻って再挑戦します", "전원 사망: 저장 파일을 유지하고 이 레벨의 시작 지점으로 돌아가 다시 도전합니다", "Cả đội bị diệt: bản lưu được giữ lại, quay về lúc bắt đầu màn này để thử lại",
"死亡不删档", "Keep save on death", "全滅してもセーブを消さない", "사망해도 저장 파일 유지", "Chết không xóa bản lưu",
"全员阵亡时不删存档，也不进竞技场，直接回到本关开始时的存档重新挑战同一关；关掉就按原版", "When everyone dies the save is not deleted and you skip the arena. You go back to the save from the start of this level and try the same level again. Turn it off for the original behavior.", "全員が倒れてもセーブを消さず、アリーナにも行かず、このステージの開始時のセーブに戻って同じステージに再挑戦します。オフにすると元の動作になります。", "전원이 사망해도 저장 파일을 지우지 않고 경기장에도 가지 않으며, 이 레벨 시작 시점의 저장 파일로 돌아가 같은 레벨에 다시 도전합니다. 끄면 원래 동작대로 됩니다.", "Khi cả đội bị diệt, bản lưu không bị xóa và không vào đấu trường, mà quay về bản lưu lúc bắt đầu màn này để chơi lại đúng màn đó. Tắt đi thì chạy như bản gốc.",
"全员阵亡后", "After everyone dies", "全滅したあと", "전원 사망 후", "Khi cả đội bị diệt",
"不管选哪一项，存档都不会被删", "Whichever you pick, the save is never deleted", "どれを選んでもセーブは削除されません", "무엇을 골라도 저장 파일은 삭제되지 않습니다", "Chọn mục nào thì bản lưu cũng không bị xóa",
"进竞技场，然后回大厅", "Arena, then back to the lobby", "アリーナへ行き、その後ロビーに戻る", "경기장에 간 뒤 로비로", "Vào đấu trường rồi về sảnh",
"进竞技场，然后自动重启关卡", "Arena, then restart the level", "アリーナへ行き、その後ステージを自動でやり直す", "경기장에 간 뒤 레벨 자동 재시작", "Vào đấu trường rồi tự chơi lại màn",
"跳过竞技场，直接重启关卡", "Skip the arena, restart the level", "アリーナを飛ばして、すぐステージをやり直す", "경기장을 건너뛰고 바로 레벨 재시작", "Bỏ qua đấu trường, chơi lại màn ngay",
"和原版一样，先进竞技场，结束后回到大厅页面。存档还是原来的存档，没有被删，进大厅选它就能继续。", "Same as the original game: go to the arena first, and back to the lobby page when it ends. The save is still the original one and is not deleted. Pick it in the lobby to continue.", "元の仕様と同じで、先にアリーナへ行き、終わるとロビーのページに戻ります。セーブは元のまま削除されないので、ロビーで選べば続けられます。", "원래 게임과 같이 먼저 경기장에 가고, 끝나면 로비 페이지로 돌아갑니다. 저장 파일은 원래 그대로 삭제되지 않으니 로비에서 골라 이어서 하면 됩니다.", "Giống game gốc: vào đấu trường trước, xong thì về trang sảnh. Bản lưu vẫn là bản cũ và không bị xóa, vào sảnh chọn nó để chơi tiếp.",
"先进竞技场，结束后自动回到死亡那一关的开始时重新挑战，存档不变。", "Go to the arena first. When it ends you automatically go back to the start of the level you died on and try again. The save is unchanged.", "先にアリーナへ行き、終わると全滅したステージの開始時に自動で戻って再挑戦します。セーブはそのままです。", "먼저 경기장에 가고, 끝나면 사망한 레벨의 시작 시점으로 자동으로 돌아가 다시 도전합니다. 저장 파일은 그대로입니다.", "Vào đấu trường trước, xong thì tự quay về lúc bắt đầu màn vừa chết để chơi lại. Bản lưu giữ nguyên.",
"不进竞技场，直接回到死亡那一关的开始时重新挑战，存档不变。", "No arena. You go straight back to the start of the level you died on and try again. The save is unchanged.", "アリーナには行かず、全滅したステージの開始時にすぐ戻って再挑戦します。セーブはそのままです。", "경기장에 가지 않고 사망한 레벨의 시작 시점으로 바로 돌아가 다시 도전합니다. 저장 파일은 그대로입니다.", "Không vào đấu trường, quay thẳng về lúc bắt đầu màn vừa chết để chơi lại. Bản lưu giữ nguyên.",
"传送 · 无限体力 · 无限跳跃 · 无限抓取范围 · 外观人人可用，其余需要房主权限", "Teleport · infinite stamina · infinite jump · infinite grab range · appearance for everyone, the rest needs Co-owner", "テレポート · スタミナ無限 · ジャンプ無限 · 掴める距離無限 · 外見は誰でも使用可、その他は共同オーナー権限が必要", "텔레포트 · 무한 스태미나 · 무한 점프 · 무한 잡기 거리 · 외형은 누구나, 나머지는 공동 방장 권한 필요", "Dịch chuyển · thể lực vô hạn · nhảy vô hạn · tầm nắm vô hạn · ngoại hình ai cũng dùng được, còn lại cần quyền Đồng chủ",
"传送自己、无限体力、无限跳跃、无限抓取范围、外观。其余功能需要房主给房主权限。", "Teleport yourself, infinite stamina, infinite jump, infinite grab range and appearance. The other features need Co-owner permission from the host.", "自分のテレポート、スタミナ無限、ジャンプ無限、掴める距離無限、外見。その他の機能はホストから共同オーナー権限をもらう必要があります。", "자신 텔레포트, 무한 스태미나, 무한 점프, 무한 잡기 거리, 외형. 나머지 기능은 방장에게 공동 방장 권한을 받아야 합니다.", "Dịch chuyển bản thân, thể lực vô hạn, nhảy vô hạn, tầm nắm vô hạn và ngoại hình. Các tính năng khác cần chủ phòng cấp quyền Đồng chủ.",
"金钱", "Money", "マネー", "돈", "Tiền",
"调节本局游戏的金钱，最高 99999k", "Adjust the money for this run, up to 99999k", "今回のゲームの資金を調整、最大99999k", "이번 게임의 돈 조정, 최대 99999k", "Điều chỉnh tiền trong ván này, tối đa 99999k",
"代币", "Tokens", "トークン", "토큰", "Token",
"刷代币或删除代币", "Add or remove tokens", "トークンを追加または削除", "토큰 추가 또는 삭제", "Thêm hoặc xóa token",
"当前拥有 {0} 个代币", "Current tokens: {0}", "現在のトークン数: {0}", "현재 토큰: {0}개", "Token hiện tại: {0}",
"普通代币 +1", "Common +1", "コモン +1", "일반 +1", "Thường +1",
"罕见代币 +1", "Uncommon +1", "アンコモン +1", "고급 +1", "Hiếm vừa +1",
"稀有代币 +1", "Rare +1", "レア +1", "희귀 +1", "Hiếm +1",
"超稀有代币 +1", "Ultra rare +1", "ウルトラレア +1", "초희귀 +1", "Siêu hiếm +1",
"添加了 1 个普通代币", "Added 1 common token", "コモントークンを1個追加しました", "일반 토큰 1개 추가됨", "Đã thêm 1 token thường",
"添加了 1 个罕见代币", "Added 1 uncommon token", "アンコモントークンを1個追加しました", "고급 토큰 1개 추가됨", "Đã thêm 1 token hiếm vừa",
"添加了 1 个稀有代币", "Added 1 rare token", "レアトークンを1個追加しました", "희귀 토큰 1개 추가됨", "Đã thêm 1 token hiếm",
"添加了 1 个超稀有代币", "Added 1 ultra rare token", "ウルトラレアトークンを1個追加しました", "초희귀 토큰 1개 추가됨", "Đã thêm 1 token siêu hiếm",
"删除最后 1 个代币", "Remove last token", "最後のトークンを削除", "마지막 토큰 삭제", "Xóa token cuối",
"删除了 1 个代币", "Removed 1 token", "トークンを1個削除しました", "토큰 1개 삭제됨", "Đã xóa 1 token",
"删除全部代币", "Clear all tokens", "全トークンを削除", "모든 토큰 삭제", "Xóa tất cả token",
"已删除全部代币。重新进入商店后生效。", "Cleared all tokens. Re-enter the shop to take effect.", "全トークンを削除しました。ショップに再入場すると反映されます。", "모든 토큰 삭제됨. 상점 재진입 후 적용됩니다.", "Đã xóa tất cả token. Vào lại cửa hàng để có hiệu lực.",
"服装", "Cosmetics", "コスメ", "꾸미기", "Trang phục",
"解锁或取消解锁全部服装", "Unlock or reset all cosmetics", "全コスメをアンロックまたはリセット", "모든 꾸미기 잠금 해제 또는 초기화", "Mở khóa hoặc đặt lại tất cả trang phục",
"已解锁 {0} / {1} 件服装", "Unlocked {0} / {1} cosmetics", "アンロック済み {0} / {1} 個", "잠금 해제됨 {0} / {1}개", "Đã mở {0} / {1} trang phục",
"解锁全部服装", "Unlock all", "すべてアンロック", "전체 잠금 해제", "Mở khóa tất cả",
"取消全部解锁", "Reset all", "すべてリセット", "전체 초기화", "Đặt lại tất cả",
"已解锁全部服装", "Unlocked all cosmetics", "全コスメをアンロックしました", "모든 꾸미기 잠금 해제됨", "Đã mở khóa tất cả trang phục",
"已取消全部解锁", "Reset all cosmetics", "全コスメをリセットしました", "모든 꾸미기 초기화됨", "Đã đặt lại tất cả trang phục",
"代币与服装", "Tokens & Cosmetics", "トークンとコスメ", "토큰 & 꾸미기", "Token & Trang phục",
"全部复活", "Revive all", "全員復活", "모두 부활", "Hồi sinh tất cả",
"全部满血", "Full HP all", "全員満血", "모두 체력 회복", "Đầy máu tất cả",
"加农炮", "Cannon", "キャノン", "캐논", "Đại bác",
"激光炮", "Laser Cannon", "レーザーキャノン", "레이저 캐논", "Pháo laser",
"拖动仅预览；按住 Shift 精细调节，双击金额可输入任意数值", "Drag to preview; hold Shift for fine adjustment, double-click the amount to type a value", "ドラッグはプレビューのみ。Shiftで微調整、金額をダブルクリックして入力", "드래그는 미리보기만 적용됩니다. Shift로 미세 조절, 금액 더블클릭으로 입력", "Kéo chỉ để xem trước; giữ Shift để chỉnh nhỏ, nhấp đúp số tiền để nhập",
"第三人称", "Third person", "三人称視点", "3인칭", "Góc nhìn thứ ba",
"所有玩家都能用。站着转视角人物不动，一移动才转向", "Open to every player. Turn the view while standing still and the character stays put; it only turns once you move", "全員使用可。立ち止まって視点を回してもキャラは動かず、移動したときだけ向きが変わります", "모든 플레이어 사용 가능. 가만히 서서 시점을 돌려도 캐릭터는 그대로이고, 움직일 때만 방향이 바뀝니다", "Ai cũng dùng được. Đứng yên xoay góc nhìn thì nhân vật không xoay, chỉ khi di chuyển mới xoay theo",
"相机拉到角色身后，准星仍在屏幕正中，指哪抓哪打哪", "The camera moves behind the character while the crosshair stays at screen centre: grab and shoot exactly where it points", "カメラをキャラの後ろに引きます。照準は画面中央のままで、狙った場所を掴み、撃てます", "카메라를 캐릭터 뒤로 당깁니다. 조준선은 화면 중앙에 있어 가리키는 곳을 잡고 쏩니다", "Camera lùi ra sau nhân vật, tâm ngắm vẫn ở giữa màn hình: nhắm đâu nhặt và bắn đó",
"缩放（相机距离）", "Zoom (camera distance)", "ズーム（カメラ距離）", "확대/축소 (카메라 거리)", "Thu phóng (khoảng cách camera)",
"左右偏移", "Left / right offset", "左右オフセット", "좌우 이동", "Lệch trái / phải",
"上下偏移", "Up / down offset", "上下オフセット", "상하 이동", "Lệch lên / xuống",
"切换快捷键", "Toggle hotkey", "切り替えキー", "전환 단축키", "Phím tắt bật/tắt",
"切换第三人称", "Toggle third person", "三人称視点の切り替え", "3인칭 전환", "Bật/tắt góc nhìn thứ ba",
        };

        // zh, en pairs: the English text stands in for every non-Chinese language.
        private static readonly string[] DataWd = {
"返回", "Back",
"方向控制", "Direction control",
"小键盘 ↑↓←→ 移动", "Numpad arrows to move",
"视角控制", "View control",
"进入怪物视角，WASD 移动，U 退出", "Enter the monster's view: WASD to move, U to exit",
"视角控制：WASD 移动，U 退出", "View control: WASD to move, U to exit",
"已退出视角控制", "Left view control",
"取消锁定", "Unlock",
"怪物", "Monsters",
"冻结", "Freeze",
"杀死", "Kill",
"致盲", "Blind",
"念力控制", "Telekinesis",
"怪物变零重力，跟着准星飘，滚轮调前后；开启后面板收起，再按锁定键取消", "The monster turns weightless and follows the crosshair; scroll to push it back and forth; the panel closes, press the lock key to cancel",
"念力控制：目标跟着准星飘，滚轮调前后，按锁定键取消", "Telekinesis: the target follows the crosshair, scroll for distance, press the lock key to cancel",
"滚轮调前后", "Scroll for distance",
"取消", "cancel",
"无敌", "Invincible",
"攻击状态", "Attack state",
"控制", "Control",
"锁定", "Lock on",
"驯化", "Tame",
"传送", "Teleport",
"回血", "Heal",
"惩罚", "Punish",
"复活并回满血", "Revive with full health",
"价格", "Price",
"恢复原价", "Restore price",
"摧毁", "Destroy",
"滚轮选择 · 左键确定", "Scroll to choose · left click to confirm",
"滚轮调整数值 · 左键/右键完成", "Scroll to adjust · click to finish",
"右键返回", "Right click: back",
"退出", "exit",
"已启用", "Active",
"冻结、致盲、无敌、控制、锁定、驯化只有主机能用", "Freeze, blind, invincible, control, lock and tame are host only",
"冻结、念力、改价只有主机能用", "Freeze, telekinesis and price are host only",
"仅房主和房主权限可用  ", "Owner and co-owners only  ",
"需要房主给你房主权限才能使用看门狗。", "The owner has to give you co-owner permission to use the Watchdog.",
"你不是主机  ", "You are not the host  ",
"只能用一次性操作：杀死、回血、复活、传送、惩罚、摧毁；冻结、致盲、无敌、控制、锁定、驯化、念力、改价只有主机能用。", "Only one-shot actions: kill, heal, revive, teleport, punishments, destroy. Freeze, blind, invincible, control, lock, tame, telekinesis and price are host only.",
"滚轮", "Wheel",
"左键", "Left",
"右键", "Right",
"选择", "choose",
"确定", "confirm",
"调整", "adjust",
"完成", "done",
"{0} 个目标开着功能", "{0} target(s) with features on",
"死亡头颅", "Death head",
"贵重物品", "Valuable",
"已启用列表快捷键", "Active list hotkey",
"当前没有目标开着功能", "No target has a feature on",
"打开功能菜单", "Open feature menu",
"看门狗", "Watchdog",
"仅房主（主机）可用  ", "Host only  ",
"看门狗的功能都要由主机来执行，你不是主机所以不会生效。", "Watchdog actions run on the host, so they do nothing for you as you are not the host.",
"准星对准怪物、玩家、死亡头颅、贵重物品时，旁边显示快捷键；按下后锁定并出功能面板", "Aim at a monster, player, death head or valuable to see the hotkey; press it to lock on and open the panel",
"启用看门狗", "Enable Watchdog",
"关闭后不再识别目标，已开的功能也会全部取消", "When off, targets are not detected and every active feature is cancelled",
"锁定快捷键", "Lock hotkey",
"识别距离", "Detection range",
"使用说明", "How to use",
"1. 准星对准目标，按锁定键锁定，再按一次取消", "1. Aim at a target and press the lock key; press again to unlock",
"2. 锁定后不会出现鼠标：滚轮上下选择，左键确定，右键返回，再按一次锁定键退出", "2. No mouse cursor appears once locked: scroll to choose, left click to confirm, right click to go back, press the lock key again to leave",
"3. 每个目标的功能各自独立；要看哪些目标开着功能、要取消，按已启用列表快捷键（默认 Y）呼出菜单，滚轮选、左键点", "3. Each target has its own settings; to see which targets have features on and to cancel them, press the active-list hotkey (Y by default), scroll to choose and left-click",
"提示：锁定键和发射快捷键相同时，指着目标时优先给看门狗", "Note: if the lock key equals the fire key, the Watchdog takes the key while you aim at a target",
"当前已启用", "Currently active",
"全部取消", "Cancel all",
"（车内）", " (inside)",
"（点内）", " (inside)",
"玩家", "Players",
        };

        /// <summary>
        /// Maps the exact Chinese text to four translations in the order en, ja, ko, vi, which is
        /// why it is read with Lang - 1. Lookups are ordinal and case-sensitive, so full-width
        /// punctuation and trailing spaces (as in "已锁定  ") must match the caller's string exactly.
        /// It stays null until the first Translate call made under a non-Chinese language.
        /// </summary>
        private static Dictionary<string, string[]> _map;

        /// <summary>
        /// Fills _map from both tables. Data goes first so its full five-language rows take
        /// priority over the English-only rows in DataWd.
        /// </summary>
        private static void Build()
        {
            // Starts from a fresh dictionary, so a second Build replaces the map instead of adding
            // to it.
            _map = new Dictionary<string, string[]>();
            // Unified entries: zh, en, ja, ko, vi
            string[] d = Data;
            // Data is a flat array in groups of five (zh, en, ja, ko, vi). The i + 4 bound drops
            // an incomplete final group. For example, a length of 12 processes i = 0 and 5, then
            // stops at i = 10 because 14 is not below 12. The indexer assignment means a Chinese
            // key that appears twice keeps its later row. "确定" appears twice, so it resolves to
            // "Apply", not "OK".
            for (int i = 0; i + 4 < d.Length; i += 5)
                _map[d[i]] = new[] { d[i + 1], d[i + 2], d[i + 3], d[i + 4] };
            // DataWd is read second and holds zh, en pairs only. The same English text is used for
            // ja, ko and vi.
            string[] w = DataWd;
            // Only fills keys that Data does not already have. Shared keys such as "返回", "取消" or
            // "确定" keep their Data translations, and the DataWd row for that key has no effect.
            // The i + 1 bound drops an unpaired final string.
            for (int i = 0; i + 1 < w.Length; i += 2)
                if (!_map.ContainsKey(w[i])) _map[w[i]] = new[] { w[i + 1], w[i + 1], w[i + 1], w[i + 1] };
        }

        /// <summary>
        /// Changes the active language and notifies listeners. The value goes through Codes, so the
        /// valid range grows or shrinks with that array.
        /// </summary>
        public static void Set(int lang)
        {
            // Any out-of-range value, negative or too large, becomes 0 (Chinese) instead of being
            // rejected. For example, Set(7) and Set(-1) both select Chinese. This keeps Lang
            // within 0..4, which Translate depends on when it indexes t[Lang - 1].
            lang = (lang < 0 || lang >= Codes.Length) ? 0 : lang;
            // Setting the current language again is a no-op, so Changed never fires without an
            // actual switch.
            if (lang != Lang)
            {
                // Assigned before the notification, so handlers reading Lang or calling Translate
                // see the new language.
                Lang = lang;
                // With no subscribers Changed is null, and the null-conditional call skips it.
                Changed?.Invoke();
            }
        }

        /// <summary>Translate a Chinese string. Chinese passes through unchanged.</summary>
        public static string Translate(string zh)
        {
            // Chinese needs no lookup, and the table is not even built in that case. Null and
            // empty input come back as they are (null stays null). Because of this early return,
            // the language 0 path never touches _map.
            if (Lang == 0 || string.IsNullOrEmpty(zh)) return zh;
            // Built lazily on the first lookup under another language. Later calls reuse the same
            // dictionary.
            if (_map == null) Build();
            // Text that is not in either table, such as player names or text assembled at runtime,
            // misses here and falls through to the Chinese return below.
            if (_map.TryGetValue(zh, out string[] t))
            {
                // Lang 1 (en) reads slot 0, and Lang 4 (vi) reads slot 3. This depends on Lang
                // being 1..4 at this point. Lang is a public field, so a direct write outside 0..4
                // that skips Set would make this index throw.
                string v = t[Lang - 1];
                // An empty or missing translation slot falls back to the Chinese text instead of
                // showing a blank label.
                if (!string.IsNullOrEmpty(v)) return v;
            }
            // Fallback for unknown keys and empty slots. Callers always get a non-empty string
            // back when they pass one in.
            return zh;
        }

        /// <summary>
        /// Translate a format string and apply it to the given arguments. The
        /// Chinese side may use the same {0} placeholders as its translations.
        /// </summary>
        public static string Format(string zh, params object[] args)
        {
            // Arguments stay in Chinese-source order, and each translation places them with its
            // own indices. For example, Format("生成了 {0} 个 {1}", 3, name) under Japanese uses "{1}
            // を {0} 個生成" and produces name + " を 3 個生成".
            string t = Translate(zh);
            // Formats with the current culture. "{0:0.0}/秒" with 2.34 gives "2.3/s" in English. If
            // the translated pattern throws (for example, it refers to a placeholder index beyond
            // the arguments passed), the Chinese pattern is formatted instead. If that also
            // throws, the exception reaches the caller.
            try { return string.Format(t, args); }
            catch { return string.Format(zh, args); }
        }

        /// <summary>Translate every element (string[] tab names built on the fly).</summary>
        public static string[] TranslateAll(string[] zh)
        {
            // Always returns a new array of the same length and leaves the caller's array
            // unchanged. A null input array throws here. A null element comes back as null.
            string[] r = new string[zh.Length];
            // Each element is looked up on its own, so untranslated entries stay Chinese while the
            // others are translated.
            for (int i = 0; i < zh.Length; i++) r[i] = Translate(zh[i]);
            return r;
        }

        /// <summary>Every text of one language, from both tables (Warm collects its glyphs).</summary>
        public static IEnumerable<string> AllText(int lang)
        {
            for (int i = 0; i + 4 < Data.Length; i += 5) yield return Data[i + lang];
            for (int i = 0; i + 1 < DataWd.Length; i += 2) yield return DataWd[i + (lang == 0 ? 0 : 1)];
        }

        /// <summary>
        /// The index of each code is the Lang value and the Data column offset (Chinese at 0). Its
        /// length sets the range that Set accepts. Adding a language also needs a sixth column in
        /// Data, a stride change in Build, a larger translation array per key, and a new entry in
        /// Names.
        /// </summary>
        public static readonly string[] Codes = { "zh", "en", "ja", "ko", "vi" };
        /// <summary>
        /// Display names for the language picker, in the same order as Codes. Each name is written
        /// in its own language so it stays readable whatever language is active.
        /// </summary>
        public static readonly string[] Names = { "中文", "English", "日本語", "한국어", "Tiếng Việt" };
    }
}
