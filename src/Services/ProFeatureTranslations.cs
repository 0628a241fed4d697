/*
 * Adds a built-in table of interface strings, keyed by their English text, to per-language
 * translation dictionaries that the caller supplies. Merge splits the Rows text into lines, and
 * each line into an English key plus nine translations. Codes fixes which language each
 * translation column belongs to, and each translation is written into that language's dictionary.
 * A second pass then derives extra keys ending in an ellipsis from entries that are already
 * present, so the alias pass sees every row added by the first pass. The caller owns the
 * dictionaries, and this class only reads its own two static tables.
 */
using System.Collections.Generic;
using System.Linq;

namespace FreeVideoConverter.Services;

/// <summary>
/// Everything here is static and read-only, and every write Merge makes is a TryAdd. So if the
/// dictionaries are unchanged between two calls, a second call leaves them exactly as the first
/// call did.
/// </summary>
internal static class ProFeatureTranslations
{
    /// <summary>
    /// Order matters: entry i names the language of column i + 1 in every row of Rows, so
    /// inserting, removing or reordering a code shifts which text lands in which dictionary unless
    /// every row is changed to match. The row check in Merge compares against a literal ten, not
    /// Codes.Length, so adding a language also means adding a column to every row and changing that
    /// number. Each string must equal the outer key the caller uses in translations, because a code
    /// with no matching dictionary is skipped without any error.
    /// </summary>
    private static readonly string[] Codes = ["zh-CN", "zh-TW", "es", "pt-BR", "de", "fr", "ja", "ko", "ru"];
    /// <summary>
    /// Each non-blank line is one entry: the English key, then nine translations, separated by the
    /// broken-bar character ¦ with no escaping, so no key or translation may itself contain ¦.
    /// Merge trims whitespace only at the two ends of a whole line, so spaces next to an inner ¦
    /// stay part of that field. The key text, punctuation included, is what the dictionaries are
    /// keyed by: for example, Export logs... is keyed with three ASCII dots while its translations
    /// use the single ellipsis character.
    /// </summary>
    private const string Rows = """
AI Upscale¦AI 超分辨率¦AI 超解析度¦Mejora con IA¦Ampliar com IA¦KI-Hochskalierung¦Agrandir par IA¦AI アップスケール¦AI 업스케일¦Увеличение с ИИ
AI Upscaling¦AI 超分辨率¦AI 超解析度¦Mejora de resolución con IA¦Ampliação com IA¦KI-Hochskalierung¦Agrandissement par IA¦AI アップスケール¦AI 업스케일¦Увеличение разрешения с ИИ
Upscale¦提升分辨率¦提升解析度¦Aumentar resolución¦Ampliar resolução¦Hochskalieren¦Agrandir¦アップスケール¦해상도 높이기¦Увеличить разрешение
Increase resolution¦提升分辨率¦提升解析度¦Aumentar resolución¦Aumentar resolução¦Auflösung erhöhen¦Augmenter la résolution¦解像度を上げる¦해상도 높이기¦Увеличить разрешение
Increase the resolution of a photo or video¦提升图片或视频的分辨率¦提升圖片或影片的解析度¦Aumenta la resolución de una foto o vídeo¦Aumente a resolução de uma foto ou vídeo¦Auflösung eines Fotos oder Videos erhöhen¦Augmenter la résolution d’une photo ou vidéo¦写真や動画の解像度を上げます¦사진이나 비디오의 해상도를 높입니다¦Увеличьте разрешение фото или видео
Add photo or video¦添加图片或视频¦新增圖片或影片¦Añadir foto o vídeo¦Adicionar foto ou vídeo¦Foto oder Video hinzufügen¦Ajouter une photo ou vidéo¦写真や動画を追加¦사진 또는 비디오 추가¦Добавить фото или видео
Use CPU instead of GPU¦使用 CPU 而非 GPU¦使用 CPU 而非 GPU¦Usar CPU en vez de GPU¦Usar CPU em vez de GPU¦CPU statt GPU verwenden¦Utiliser le CPU au lieu du GPU¦GPU ではなく CPU を使用¦GPU 대신 CPU 사용¦Использовать CPU вместо GPU
Preview before / after¦预览处理前后¦預覽處理前後¦Vista previa antes y después¦Prévia antes e depois¦Vorher/Nachher-Vorschau¦Aperçu avant / après¦処理前後をプレビュー¦처리 전후 미리 보기¦Предпросмотр до / после
Before¦处理前¦處理前¦Antes¦Antes¦Vorher¦Avant¦処理前¦처리 전¦До
After¦处理后¦處理後¦Después¦Depois¦Nachher¦Après¦処理後¦처리 후¦После
Add to converter¦添加到转换列表¦新增至轉換清單¦Añadir al conversor¦Adicionar ao conversor¦Zum Konverter hinzufügen¦Ajouter au convertisseur¦変換リストに追加¦변환 목록에 추가¦Добавить в конвертер
Choose a source, then preview or upscale.¦请选择源文件，再预览或提升分辨率。¦請選擇來源檔案，再預覽或提升解析度。¦Elige un archivo y después previsualiza o aumenta su resolución.¦Escolha um arquivo e visualize ou amplie a resolução.¦Quelle wählen, dann Vorschau oder Hochskalierung starten.¦Choisissez une source, puis un aperçu ou un agrandissement.¦ソースを選び、プレビューまたはアップスケールしてください。¦소스를 선택한 뒤 미리 보거나 해상도를 높이세요.¦Выберите источник, затем предпросмотр или увеличение.
Preferences¦首选项¦偏好設定¦Preferencias¦Preferências¦Einstellungen¦Préférences¦環境設定¦환경 설정¦Настройки
General¦常规¦一般¦General¦Geral¦Allgemein¦Général¦一般¦일반¦Общие
Conversion¦转换¦轉換¦Conversión¦Conversão¦Konvertierung¦Conversion¦変換¦변환¦Конвертация
Acceleration¦加速¦加速¦Aceleración¦Aceleração¦Beschleunigung¦Accélération¦高速化¦가속¦Ускорение
Appearance¦外观¦外觀¦Apariencia¦Aparência¦Darstellung¦Apparence¦外観¦모양¦Оформление
Import¦导入¦匯入¦Importar¦Importar¦Import¦Importer¦読み込み¦가져오기¦Импорт
Updates¦更新¦更新¦Actualizaciones¦Atualizações¦Updates¦Mises à jour¦更新¦업데이트¦Обновления
Detect low audio volume and suggest a fix¦检测低音量并建议修复¦偵測低音量並建議修復¦Detectar audio bajo y sugerir una solución¦Detectar áudio baixo e sugerir uma correção¦Leises Audio erkennen und Korrektur vorschlagen¦Détecter un son faible et suggérer une correction¦小さい音量を検出して修正を提案¦낮은 음량을 감지하고 수정 제안¦Определять тихий звук и предлагать исправление
Detect connected devices and suggest an output preset¦检测连接的设备并推荐输出预设¦偵測已連接裝置並建議輸出預設¦Detectar dispositivos y sugerir un perfil de salida¦Detectar dispositivos e sugerir um perfil de saída¦Verbundene Geräte erkennen und Ausgabeprofil empfehlen¦Détecter les appareils et suggérer un profil de sortie¦接続デバイスを検出して出力プリセットを提案¦연결된 장치를 감지하고 출력 프리셋 제안¦Находить подключённые устройства и предлагать профиль
Refresh devices¦刷新设备¦重新整理裝置¦Actualizar dispositivos¦Atualizar dispositivos¦Geräte aktualisieren¦Actualiser les appareils¦デバイスを更新¦장치 새로 고침¦Обновить устройства
Use selected recommendation when I click OK¦点击“确定”时使用所选推荐¦按下「確定」時使用所選建議¦Usar la recomendación al pulsar Aceptar¦Usar a recomendação ao clicar em OK¦Gewählte Empfehlung mit OK übernehmen¦Appliquer la suggestion sélectionnée avec OK¦OK で選択した推奨設定を適用¦확인을 누르면 선택한 추천 적용¦Применить выбранный профиль при нажатии OK
Check for application updates at startup¦启动时检查程序更新¦啟動時檢查程式更新¦Buscar actualizaciones de la aplicación al iniciar¦Verificar atualizações do aplicativo ao iniciar¦Beim Start nach Programmupdates suchen¦Rechercher les mises à jour du logiciel au démarrage¦起動時にアプリの更新を確認¦시작 시 앱 업데이트 확인¦Проверять обновления программы при запуске
Check for YouTube download module updates at startup¦启动时检查 YouTube 下载模块更新¦啟動時檢查 YouTube 下載模組更新¦Actualizar el módulo de YouTube al iniciar¦Verificar o módulo do YouTube ao iniciar¦YouTube-Downloadmodul beim Start auf Updates prüfen¦Vérifier le module YouTube au démarrage¦起動時に YouTube ダウンロードモジュールの更新を確認¦시작 시 YouTube 다운로드 모듈 업데이트 확인¦Проверять модуль загрузки YouTube при запуске
Check application updates¦检查程序更新¦檢查程式更新¦Buscar actualizaciones de la aplicación¦Verificar atualizações do aplicativo¦Nach Programmupdates suchen¦Rechercher les mises à jour du logiciel¦アプリの更新を確認¦앱 업데이트 확인¦Проверить обновления программы
Open product website¦打开产品网站¦開啟產品網站¦Abrir el sitio del producto¦Abrir site do produto¦Produktwebsite öffnen¦Ouvrir le site du produit¦製品サイトを開く¦제품 웹사이트 열기¦Открыть сайт продукта
If an output file already exists¦输出文件已存在时¦輸出檔案已存在時¦Si el archivo de salida ya existe¦Se o arquivo de saída já existir¦Wenn die Ausgabedatei bereits existiert¦Si le fichier de sortie existe déjà¦出力ファイルが既にある場合¦출력 파일이 이미 있는 경우¦Если выходной файл уже существует
Create a new file name (recommended)¦使用新文件名（推荐）¦使用新檔名（建議）¦Crear un nombre nuevo (recomendado)¦Criar um novo nome (recomendado)¦Neuen Dateinamen erstellen (empfohlen)¦Créer un nouveau nom (recommandé)¦新しい名前を作成（推奨）¦새 파일 이름 만들기(권장)¦Создать новое имя файла (рекомендуется)
Replace the existing output file¦替换已有输出文件¦取代現有輸出檔案¦Reemplazar el archivo de salida¦Substituir o arquivo de saída existente¦Vorhandene Ausgabedatei ersetzen¦Remplacer le fichier de sortie existant¦既存の出力ファイルを置換¦기존 출력 파일 바꾸기¦Заменить существующий выходной файл
When conversion finishes¦转换完成后¦轉換完成後¦Al finalizar la conversión¦Ao concluir a conversão¦Nach Abschluss der Konvertierung¦À la fin de la conversion¦変換完了後¦변환 완료 후¦После завершения конвертации
Open the output folder after successful conversion¦成功转换后打开输出文件夹¦成功轉換後開啟輸出資料夾¦Abrir la carpeta tras convertir correctamente¦Abrir pasta após conversão bem-sucedida¦Nach erfolgreicher Konvertierung Ausgabeordner öffnen¦Ouvrir le dossier après une conversion réussie¦変換成功後に出力フォルダーを開く¦변환 성공 후 출력 폴더 열기¦Открывать папку после успешной конвертации
Play a sound after successful conversion¦成功转换后播放提示音¦成功轉換後播放提示音¦Reproducir un sonido al finalizar correctamente¦Tocar um som após conversão bem-sucedida¦Nach erfolgreicher Konvertierung Ton abspielen¦Jouer un son après une conversion réussie¦変換成功後に通知音を鳴らす¦변환 성공 후 알림음 재생¦Подавать звук после успешной конвертации
Keyboard shortcuts¦键盘快捷键¦鍵盤快速鍵¦Atajos de teclado¦Atalhos de teclado¦Tastenkombinationen¦Raccourcis clavier¦キーボードショートカット¦키보드 단축키¦Горячие клавиши
Fast conversion¦快速转换¦快速轉換¦Conversión rápida¦Conversão rápida¦Schnelle Konvertierung¦Conversion rapide¦高速変換¦빠른 변환¦Быстрая конвертация
Use fast conversion when streams are compatible¦流兼容时使用快速转换¦串流相容時使用快速轉換¦Usar conversión rápida si los flujos son compatibles¦Usar conversão rápida para fluxos compatíveis¦Kompatible Streams schnell konvertieren¦Utiliser la conversion rapide pour les flux compatibles¦ストリームに互換性がある場合は高速変換¦호환되는 스트림은 빠른 변환 사용¦Использовать быструю конвертацию совместимых потоков
Hardware acceleration¦硬件加速¦硬體加速¦Aceleración por hardware¦Aceleração de hardware¦Hardwarebeschleunigung¦Accélération matérielle¦ハードウェアアクセラレーション¦하드웨어 가속¦Аппаратное ускорение
Use available hardware acceleration¦使用可用的硬件加速¦使用可用的硬體加速¦Usar aceleración por hardware disponible¦Usar aceleração de hardware disponível¦Verfügbare Hardwarebeschleunigung verwenden¦Utiliser l’accélération matérielle disponible¦利用可能なハードウェアアクセラレーションを使用¦사용 가능한 하드웨어 가속 사용¦Использовать доступное аппаратное ускорение
AMD acceleration¦AMD 加速¦AMD 加速¦Aceleración AMD¦Aceleração AMD¦AMD-Beschleunigung¦Accélération AMD¦AMD アクセラレーション¦AMD 가속¦Ускорение AMD
Export logs...¦导出日志…¦匯出記錄…¦Exportar registros…¦Exportar logs…¦Protokolle exportieren…¦Exporter les journaux…¦ログをエクスポート…¦로그 내보내기…¦Экспорт журналов…
Restore defaults¦恢复默认值¦還原預設值¦Restaurar valores predeterminados¦Restaurar padrões¦Standardwerte wiederherstellen¦Rétablir les valeurs par défaut¦既定値に戻す¦기본값 복원¦Восстановить значения по умолчанию
Auto contrast¦自动对比度¦自動對比度¦Contraste automático¦Contraste automático¦Automatischer Kontrast¦Contraste automatique¦自動コントラスト¦자동 대비¦Автоконтраст
Auto white balance¦自动白平衡¦自動白平衡¦Balance de blancos automático¦Balanço de branco automático¦Automatischer Weißabgleich¦Balance des blancs automatique¦自動ホワイトバランス¦자동 화이트 밸런스¦Автобаланс белого
Automatic enhancement¦自动增强¦自動增強¦Mejora automática¦Melhoria automática¦Automatische Verbesserung¦Amélioration automatique¦自動補正¦자동 개선¦Автоулучшение
B&W¦黑白¦黑白¦Blanco y negro¦Preto e branco¦Schwarzweiß¦Noir et blanc¦白黒¦흑백¦Чёрно-белое
El Greco¦埃尔·格列柯风格¦埃爾·格列柯風格¦El Greco¦El Greco¦El Greco¦Le Greco¦エル・グレコ風¦엘 그레코 스타일¦Эль Греко
Fish eye¦鱼眼¦魚眼¦Ojo de pez¦Olho de peixe¦Fischauge¦Œil-de-poisson¦魚眼¦어안¦Рыбий глаз
Fill edges¦填充边缘¦填滿邊緣¦Rellenar bordes¦Preencher bordas¦Ränder füllen¦Remplir les bords¦余白を埋める¦가장자리 채우기¦Заполнить края
Sharpen¦锐化¦銳化¦Enfocar¦Nitidez¦Schärfen¦Netteté¦シャープ¦선명하게¦Резкость
Vignette¦暗角¦暗角¦Viñeta¦Vinheta¦Vignette¦Vignettage¦周辺減光¦비네트¦Виньетка
Wood¦木纹¦木紋¦Madera¦Madeira¦Holz¦Bois¦木目¦나무 무늬¦Дерево
Normalize peak to −1 dB¦峰值归一化至 −1 dB¦峰值正規化至 −1 dB¦Normalizar picos a −1 dB¦Normalizar pico para −1 dB¦Spitzenpegel auf −1 dB normalisieren¦Normaliser la crête à −1 dB¦ピークを −1 dB に正規化¦피크를 −1 dB로 정규화¦Нормализовать пик до −1 дБ
Noise reduction strength¦降噪强度¦降噪強度¦Intensidad de reducción de ruido¦Intensidade da redução de ruído¦Stärke der Rauschreduzierung¦Intensité de réduction du bruit¦ノイズ低減の強さ¦노이즈 감소 강도¦Сила шумоподавления
Text¦文字¦文字¦Texto¦Texto¦Text¦Texte¦テキスト¦텍스트¦Текст
Image¦图片¦圖片¦Imagen¦Imagem¦Bild¦Image¦画像¦이미지¦Изображение
Font¦字体¦字型¦Fuente¦Fonte¦Schriftart¦Police¦フォント¦글꼴¦Шрифт
Font size (source pixels)¦字号（源像素）¦字級（來源像素）¦Tamaño de fuente (píxeles de origen)¦Tamanho da fonte (pixels da origem)¦Schriftgröße (Quellpixel)¦Taille de police (pixels source)¦文字サイズ（元のピクセル）¦글꼴 크기(원본 픽셀)¦Размер шрифта (пиксели источника)
Text color¦文字颜色¦文字色彩¦Color del texto¦Cor do texto¦Textfarbe¦Couleur du texte¦文字色¦텍스트 색상¦Цвет текста
Outline color¦描边颜色¦外框色彩¦Color del contorno¦Cor do contorno¦Konturfarbe¦Couleur du contour¦縁取りの色¦테두리 색상¦Цвет обводки
Outline width¦描边宽度¦外框寬度¦Grosor del contorno¦Espessura do contorno¦Konturbreite¦Épaisseur du contour¦縁取りの幅¦테두리 두께¦Толщина обводки
Search for subtitles online¦在线搜索字幕¦線上搜尋字幕¦Buscar subtítulos en línea¦Buscar legendas online¦Untertitel online suchen¦Rechercher des sous-titres en ligne¦オンラインで字幕を検索¦온라인 자막 검색¦Искать субтитры в интернете
Movie or series title¦电影或剧集名称¦電影或影集名稱¦Título de película o serie¦Título do filme ou série¦Film- oder Serientitel¦Titre du film ou de la série¦映画・ドラマのタイトル¦영화 또는 시리즈 제목¦Название фильма или сериала
Advanced search¦高级搜索¦進階搜尋¦Búsqueda avanzada¦Busca avançada¦Erweiterte Suche¦Recherche avancée¦詳細検索¦고급 검색¦Расширенный поиск
Season¦季¦季¦Temporada¦Temporada¦Staffel¦Saison¦シーズン¦시즌¦Сезон
Episode¦集¦集¦Episodio¦Episódio¦Folge¦Épisode¦エピソード¦에피소드¦Серия
Service connection — OpenSubtitles¦服务连接 — OpenSubtitles¦服務連線 — OpenSubtitles¦Conexión del servicio — OpenSubtitles¦Conexão do serviço — OpenSubtitles¦Dienstverbindung — OpenSubtitles¦Connexion au service — OpenSubtitles¦サービス接続 — OpenSubtitles¦서비스 연결 — OpenSubtitles¦Подключение к сервису — OpenSubtitles
API key¦API 密钥¦API 金鑰¦Clave de API¦Chave de API¦API-Schlüssel¦Clé API¦API キー¦API 키¦Ключ API
Username (optional)¦用户名（可选）¦使用者名稱（選填）¦Usuario (opcional)¦Usuário (opcional)¦Benutzername (optional)¦Nom d’utilisateur (facultatif)¦ユーザー名（任意）¦사용자 이름(선택 사항)¦Имя пользователя (необязательно)
Password¦密码¦密碼¦Contraseña¦Senha¦Passwort¦Mot de passe¦パスワード¦비밀번호¦Пароль
OpenSubtitles API information¦OpenSubtitles API 说明¦OpenSubtitles API 說明¦Información de la API de OpenSubtitles¦Informações da API do OpenSubtitles¦Informationen zur OpenSubtitles-API¦Informations sur l’API OpenSubtitles¦OpenSubtitles API の情報¦OpenSubtitles API 정보¦Информация об API OpenSubtitles
Search¦搜索¦搜尋¦Buscar¦Buscar¦Suchen¦Rechercher¦検索¦검색¦Поиск
Import local subtitle…¦导入本地字幕…¦匯入本機字幕…¦Importar subtítulos locales…¦Importar legenda local…¦Lokale Untertitel importieren…¦Importer un sous-titre local…¦ローカル字幕を読み込む…¦로컬 자막 가져오기…¦Импортировать локальные субтитры…
Download and add¦下载并添加¦下載並新增¦Descargar y añadir¦Baixar e adicionar¦Herunterladen und hinzufügen¦Télécharger et ajouter¦ダウンロードして追加¦다운로드하여 추가¦Скачать и добавить
Release¦发行版本¦發行版本¦Versión¦Versão¦Veröffentlichung¦Version¦リリース¦릴리스¦Релиз
Downloads¦下载次数¦下載次數¦Descargas¦Downloads¦Downloads¦Téléchargements¦ダウンロード数¦다운로드 수¦Загрузки
Up to size¦限制最大尺寸¦限制最大尺寸¦Hasta el tamaño¦Até o tamanho¦Bis zur Größe¦Jusqu’à la taille¦最大サイズ以内¦최대 크기 이내¦Не больше размера
Keep ratio¦保持比例¦維持比例¦Mantener proporción¦Manter proporção¦Seitenverhältnis beibehalten¦Conserver les proportions¦縦横比を維持¦비율 유지¦Сохранять пропорции
Resize quality¦缩放质量¦縮放品質¦Calidad de escalado¦Qualidade do redimensionamento¦Skalierungsqualität¦Qualité du redimensionnement¦リサイズ品質¦크기 조정 품질¦Качество масштабирования
Resize method¦缩放方式¦縮放方式¦Método de escalado¦Método de redimensionamento¦Skalierungsmethode¦Méthode de redimensionnement¦リサイズ方法¦크기 조정 방식¦Способ масштабирования
Good (fast)¦良好（快速）¦良好（快速）¦Buena (rápida)¦Boa (rápida)¦Gut (schnell)¦Bonne (rapide)¦標準（高速）¦좋음(빠름)¦Хорошее (быстро)
Better¦较好¦較佳¦Mejor¦Melhor¦Besser¦Meilleure¦高品質¦더 좋음¦Лучше
Best¦最佳¦最佳¦Óptima¦Ótima¦Beste¦Optimale¦最高品質¦최상¦Наилучшее
Low¦低¦低¦Baja¦Baixa¦Niedrig¦Faible¦低¦낮음¦Низкое
Medium¦中¦中¦Media¦Média¦Mittel¦Moyenne¦中¦중간¦Среднее
Good¦良好¦良好¦Buena¦Boa¦Gut¦Bonne¦良好¦좋음¦Хорошее
High¦高¦高¦Alta¦Alta¦Hoch¦Élevée¦高¦높음¦Высокое
Letter Box¦留黑边保持比例¦加黑邊維持比例¦Añadir bandas¦Adicionar faixas¦Mit schwarzen Balken¦Bandes noires¦余白を追加¦여백 추가¦Добавить поля
Stretch¦拉伸¦拉伸¦Estirar¦Esticar¦Strecken¦Étirer¦引き伸ばす¦늘이기¦Растянуть
Smart fit¦智能适配¦智慧適應¦Ajuste inteligente¦Ajuste inteligente¦Intelligent anpassen¦Ajustement intelligent¦スマートフィット¦스마트 맞춤¦Умное вписывание
Original size¦原始尺寸¦原始尺寸¦Tamaño original¦Tamanho original¦Originalgröße¦Taille d’origine¦元のサイズ¦원본 크기¦Исходный размер
Half size¦一半尺寸¦一半尺寸¦Mitad del tamaño¦Metade do tamanho¦Halbe Größe¦Demi-taille¦1/2 サイズ¦절반 크기¦Половина размера
Quarter size¦四分之一尺寸¦四分之一尺寸¦Cuarto del tamaño¦Um quarto do tamanho¦Viertelgröße¦Quart de taille¦1/4 サイズ¦1/4 크기¦Четверть размера
Profile¦编码配置¦編碼設定檔¦Perfil¦Perfil¦Profil¦Profil¦プロファイル¦프로파일¦Профиль
Speed / Quality¦速度 / 质量¦速度 / 品質¦Velocidad / Calidad¦Velocidade / Qualidade¦Geschwindigkeit / Qualität¦Vitesse / Qualité¦速度 / 品質¦속도 / 품질¦Скорость / Качество
Tune¦调优¦調校¦Ajuste¦Ajuste¦Abstimmung¦Optimisation¦チューニング¦튜닝¦Настройка
Sample rate¦采样率¦取樣率¦Frecuencia de muestreo¦Taxa de amostragem¦Abtastrate¦Fréquence d’échantillonnage¦サンプルレート¦샘플 레이트¦Частота дискретизации
Channels¦声道¦聲道¦Canales¦Canais¦Kanäle¦Canaux¦チャンネル¦채널¦Каналы
Drag to reorder files¦拖动以调整文件顺序¦拖曳以調整檔案順序¦Arrastra para reordenar archivos¦Arraste para reordenar arquivos¦Dateien zum Sortieren ziehen¦Glissez pour réordonner les fichiers¦ドラッグしてファイルを並べ替え¦드래그하여 파일 순서 변경¦Перетащите для изменения порядка файлов
Adjustments¦画面调整¦畫面調整¦Ajustes¦Ajustes¦Anpassungen¦Réglages¦画面調整¦화면 조정¦Коррекция
Effects¦效果¦效果¦Efectos¦Efeitos¦Effekte¦Effets¦エフェクト¦효과¦Эффекты
No audio¦无音频¦無音訊¦Sin audio¦Sem áudio¦Kein Audio¦Sans audio¦音声なし¦오디오 없음¦Без звука
Constant¦恒定¦固定¦Constante¦Constante¦Konstant¦Constant¦固定¦고정¦Постоянный
Variable¦可变¦可變¦Variable¦Variável¦Variabel¦Variable¦可変¦가변¦Переменный
Connected devices¦已连接设备¦已連接裝置¦Dispositivos conectados¦Dispositivos conectados¦Verbundene Geräte¦Appareils connectés¦接続デバイス¦연결된 장치¦Подключённые устройства
Export diagnostics¦导出诊断信息¦匯出診斷資訊¦Exportar diagnóstico¦Exportar diagnóstico¦Diagnose exportieren¦Exporter le diagnostic¦診断情報をエクスポート¦진단 정보 내보내기¦Экспорт диагностики
Low (Draft)¦低（草稿）¦低（草稿）¦Baja (borrador)¦Baixa (rascunho)¦Niedrig (Entwurf)¦Basse (brouillon)¦低（ドラフト）¦낮음(초안)¦Низкое (черновое)
Good (Fast)¦良好（快速）¦良好（快速）¦Buena (rápida)¦Boa (rápida)¦Gut (schnell)¦Bonne (rapide)¦標準（高速）¦좋음(빠름)¦Хорошее (быстро)
High (Medium)¦高（中等速度）¦高（中等速度）¦Alta (velocidad media)¦Alta (velocidade média)¦Hoch (mittlere Geschwindigkeit)¦Haute (vitesse moyenne)¦高（標準速度）¦높음(중간 속도)¦Высокое (средняя скорость)
Best (Slow)¦最佳（慢速）¦最佳（慢速）¦Óptima (lenta)¦Ótima (lenta)¦Beste (langsam)¦Optimale (lente)¦最高（低速）¦최상(느림)¦Наилучшее (медленно)
VBR (variable quality)¦VBR（可变质量）¦VBR（可變品質）¦VBR (calidad variable)¦VBR (qualidade variável)¦VBR (variable Qualität)¦VBR (qualité variable)¦VBR（可変品質）¦VBR(가변 품질)¦VBR (переменное качество)
CBR (constant bitrate)¦CBR（恒定码率）¦CBR（固定位元率）¦CBR (tasa constante)¦CBR (taxa constante)¦CBR (konstante Bitrate)¦CBR (débit constant)¦CBR（固定ビットレート）¦CBR(고정 비트레이트)¦CBR (постоянный битрейт)
Apply this page to all files¦将本页设置应用于所有文件¦將本頁設定套用至所有檔案¦Aplicar esta página a todos los archivos¦Aplicar esta página a todos os arquivos¦Diese Seite auf alle Dateien anwenden¦Appliquer cette page à tous les fichiers¦このページの設定をすべてのファイルに適用¦이 페이지 설정을 모든 파일에 적용¦Применить настройки страницы ко всем файлам
""";
    /// <summary>
    /// translations maps a language code to that language's dictionary from English text to
    /// translated text. Only those inner dictionaries are changed, and no language is ever added to
    /// the outer one. Entries present before the call are never replaced, so translations the
    /// caller already loaded take priority over this table. If a malformed row is found, the
    /// exception leaves in place whatever the rows before it already added.
    /// </summary>
    public static void Merge(Dictionary<string, Dictionary<string, string>> translations)
    {
        // Each pair is (extra key, existing English key). After the rows are merged, the extra key
        // gets the existing key's translation with a single ellipsis character appended. For de,
        // Preferences maps to Einstellungen, so Preferences… gets Einstellungen…. The suffix is
        // always that single character, even when the extra key is written with three ASCII dots.
        // Search online... is one such key, and it takes its text from Search for subtitles
        // online, so for fr it becomes Rechercher des sous-titres en ligne….
        var aliases = new[]
        {
            ("Preferences…","Preferences"), ("Connected devices…","Connected devices"), ("Check application updates…","Check application updates"),
            ("Export diagnostics…","Export diagnostics"), ("Smart fit…","Smart fit"), ("Up to size…","Up to size"), ("Search online...","Search for subtitles online")
        };
        // Splitting on \n alone handles both line-ending styles, because TrimEntries removes a
        // leftover \r along with any surrounding spaces. RemoveEmptyEntries is applied after that
        // trim, so blank or whitespace-only lines in Rows are dropped instead of failing the field
        // check.
        foreach (var row in Rows.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // fields[0] is the English key, and fields[1] to fields[9] are the translations in Codes
            // order.
            var fields = row.Split('¦');
            // A row with one separator missing splits into nine parts, and one with an extra
            // separator splits into eleven; both fail the count. A row whose parts are all there
            // but has an empty or space-only column, such as Text¦¦ followed by the rest, fails
            // IsNullOrWhiteSpace, so no blank translation can be stored. The exception message
            // does not say which row failed, so finding the bad line means checking each line's
            // field count.
            if (fields.Length != 10 || fields.Any(string.IsNullOrWhiteSpace)) throw new InvalidOperationException("Invalid PRO translation row.");
            // Column i + 1 belongs to Codes[i]. For example, fields[5] is the "de" text because "de"
            // is Codes[4]. A language with no dictionary in translations is skipped rather than
            // created. TryAdd keeps any entry that already exists, including one added by an
            // earlier row with the same English key, so the first text for a key wins.
            for (var i = 0; i < Codes.Length; i++) if (translations.TryGetValue(Codes[i], out var d)) d.TryAdd(fields[0], fields[i + 1]);
        }
        // This pass has to follow the row loop, because an alias copies whatever text its English
        // key has at this point, whether the row loop just added it or the caller supplied it
        // before. A language that lacks the English key gets no alias, and TryAdd leaves an alias
        // key that is already present untouched. None of the English keys in aliases is itself an
        // alias key, so no alias takes its text from another alias.
        foreach (var code in Codes) if (translations.TryGetValue(code, out var d))
            foreach (var (source, english) in aliases) if (d.TryGetValue(english, out var value)) d.TryAdd(source, value + "…");
    }
}
