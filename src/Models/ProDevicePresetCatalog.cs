/*
 * Holds a fixed table of device playback profiles and builds three read-only views from it when
 * the class is first used. The views are a flat list of conversion presets, brand families whose
 * id lists come in a set order, and encoding defaults looked up by profile id. Profiles feeds all
 * three. ProfileById indexes it for EncodingDefaultsFor, while CreateFamilies groups profiles by
 * their family tags and passes each group through OrderDeviceProfiles, which reads the preferred
 * order from the ReferenceDeviceOrderRows text. Nothing changes after initialization, so callers
 * need no setup and can use the members in any order.
 */
namespace FreeVideoConverter.Models;

/// <summary>
/// Static members initialize in the order they are written, so Profiles must stay above
/// ProfileById, All and Families. If it were moved below them, it would still be null when their
/// initializers run, and the first use of the class would fail with a type initialization
/// exception. Any exception raised while building these views, such as one caused by a repeated
/// profile Id, also surfaces on first access to any member rather than at the line that caused it.
/// </summary>
public static class ProDevicePresetCatalog
{
    /// <summary>
    /// Holds one row per family tag: the tag, a pipe, then profile ids separated by spaces.
    /// OrderDeviceProfiles picks the first row that starts with "tag|" and puts that family's ids
    /// in the row's sequence. An id may appear in several rows, as the Apple TV ids do under
    /// device_apple and device_tvs, because each row is read only for its own tag. Ids a row names
    /// but the family does not hold are skipped, and ids the family holds but the row omits follow
    /// the listed ones. Each of the 26 tags used in CreateFamilies has a row here, and the tag text
    /// must match exactly, case included.
    /// </summary>
    private const string ReferenceDeviceOrderRows = """
        device_apple|pro-device-iphone_xs pro-device-iphone_xs_max pro-device-iphone_xr pro-iphone-x pro-device-iphone_8_plus pro-device-iphone_8 pro-device-iphone_7_plus pro-device-iphone_7 pro-device-iphone_se pro-device-iphone_6s pro-device-iphone_6s_plus pro-device-ipad_9_7 pro-device-ipad_pro pro-device-ipad_air_2 pro-device-ipad_air pro-device-ipad_mini_retina pro-device-ipad_mini_4 pro-device-ipad_mini pro-device-ipad_3__ipad_4 pro-device-ipad__ipad_2 pro-device-iphone_6_plus pro-device-iphone_6 pro-device-iphone_5s pro-device-iphone_5c pro-device-iphone_5 pro-device-iphone_4__4s pro-device-iphone_1_3gs pro-device-ipod_touch_5g pro-device-ipod_touch_4g pro-device-ipod_touch_1_3g pro-device-ipod_nano_7g pro-device-ipod_nano_5g pro-device-ipod_classic pro-device-apple_tv_4k pro-device-apple_tv_3_4_gen pro-device-apple_tv_1_2_gen pro-device-apple___audio_only pro-device-iphone_xl_pro_max pro-device-iphone_xl_pro
        device_android|pro-android-2160 pro-device-android___2560x1440 pro-android-1080 pro-device-android___1280x800 pro-android-720 pro-device-android___1024x600 pro-device-android___960x540 pro-device-android___800x600 pro-device-android___854x480 pro-android-480 pro-device-android___480x320 pro-device-android___320x240 pro-device-meizu_note_9 pro-device-asus_zenfone_6 pro-device-asus_zenfone_5_5z
        device_samsung|pro-device-samsung_galaxy_s20_s20_ultra pro-device-samsung_galaxy_note_20 pro-device-samsung_galaxy_a6_a7_a8_a9 pro-device-samsung_galaxy_s9_s9_note8_note9 pro-device-samsung_galaxy_s8_s8_plus pro-device-samsung_galaxy_s7_s7_edge pro-device-samsung_galaxy_s6_s6_edge_s6_edge_plus pro-device-samsung_galaxy_s5 pro-device-samsung_galaxy_s4 pro-device-samsung_galaxy_s_iii pro-device-samsung_galaxy_s_ii pro-device-samsung_galaxy_grand_prime pro-device-samsung_galaxy_note_2014__ pro-device-samsung_galaxy_note_4_5_edge pro-device-samsung_galaxy_note_3 pro-device-samsung_galaxy_note pro-device-samsung_galaxy_tab_pro__ pro-device-samsung_galaxy_tab_s3 pro-device-samsung_galaxy_tab_s__ pro-device-samsung_galaxy_tab_4__ pro-device-samsung_galaxy_tab_3_8_10_1__ pro-device-samsung_galaxy_tab_3_7_0__ pro-device-samsung_galaxy_tab_2_8_10_1__ pro-device-samsung_galaxy_tab_2_7_0__ pro-device-samsung_jet_s8000 pro-device-samsung_star_s5230 pro-device-samsung_charge pro-device-samsung_galaxy_j2_core pro-device-samsung_galaxy_tab_a10_5 pro-device-samsung_galaxy_tab_s6_s5e_s4 pro-device-samsung_galaxy_a10 pro-device-samsung_galaxy_s10e pro-device-samsung_galaxy_note_10_plus
        device_lg|pro-device-lg_g_3 pro-device-lg_g_pad pro-device-lg_optimus_g2 pro-device-lg_optimus_4x_hd pro-device-lg_optimus pro-device-lg_prime pro-device-lg_bliss_ux700
        device_sony|pro-device-sony_xperia_xa2_xz2 pro-device-sony_xperia_z5 pro-device-sony_xperia_z3_z4 pro-device-sony_xperia_z2 pro-device-sony_xperia_z2_tab pro-device-sony_xperia_tablet_z pro-device-sony_xperia_z__zl__z1 pro-device-sony_xperia_s
        device_sony_playstation|pro-device-psp_video pro-device-psp_video_for_tv pro-device-ps4_h_264_video pro-device-ps3_h_264_video pro-device-ps3_h_264_hd_video pro-device-ps3_dvd_quality__pal_ pro-device-ps3_dvd_quality__ntsc_ pro-device-playstation_vita
        device_tvs|pro-device-lg_hdtv_1080 pro-device-lg_4ktv_ pro-device-panasonic_hdtv_1080 pro-device-panasonic_4ktv_ pro-device-samsung_hdtv_1080 pro-device-samsung_4ktv_ pro-device-sharp_4ktv_ pro-device-sharp_hd_1080 pro-device-sony_hdtv_1080 pro-device-sony_4ktv_ pro-device-philips_hdtv_1080 pro-device-philips_4ktv_ pro-device-apple_tv_4k pro-device-apple_tv_3_4_gen pro-device-apple_tv_1_2_gen
        device_huawei|pro-device-huawei_p40_p40_pro pro-device-huawei_p20_pro pro-device-huawei_honor_7_8 pro-device-huawei_mate_8 pro-device-huawei_honor_5x pro-device-huawei_mediapad_series pro-device-huawei_p_smart pro-device-huawei_mate_20_pro pro-device-huawei_y5_y6 pro-device-huawei_mate_20_20x pro-device-huawei_mediapad_m5_lite pro-device-huawei_mediapad_m5 pro-device-huawei_honor_p30_p30pro pro-device-huawei_honor_20_20_pro_8x_10 pro-device-honor_10_view
        device_xiaomi|pro-device-xiaomi_mi_note_10 pro-device-xiaomi_redmi_series pro-device-xiaomi_redmi_note_series pro-device-xiaomi_mi_series pro-device-xiaomi_mi_pad_series pro-device-xiaomi_redmi_note_7 pro-device-xiaomi_mi_6 pro-device-xiaomi_mi_8 pro-device-xiaomi_mi_9t_9t_pro
        device_nokia|pro-device-nokia_lumia_930 pro-device-nokia_n86__n85__n82__n81 pro-device-nokia_xpressmusic_5800__5530 pro-device-nokia_xpressmusic_5320__5220 pro-device-nokia_x6__x7 pro-device-nokia___176x144 pro-device-nokia___320x240 pro-device-nokia___640x480
        device_archos|pro-device-archos_7 pro-device-archos_av500_700 pro-device-archos_404_405
        device_amazon_kindle|pro-device-kindle_fire___hd_8_9__ pro-device-kindle___audio_only
        device_windows_phone_8|pro-device-windows_phone_8___800x480
        device_bbk|pro-device-bbk_media_player___544x320 pro-device-bbk_media_player___544x320_avi pro-device-bbk_media_player___800x480 pro-device-bbk_media_player___800x480_avi
        device_explay|pro-device-explay___480x272 pro-device-explay_hd_quad pro-device-explay_navigator__vision pro-device-explay_surf__polo
        device_xbox_360|pro-device-xboxone___h264 pro-device-xboxone___h264___hd_1080p pro-device-xboxone___h264___hd_720p pro-device-xbox360___h264 pro-device-xbox360___h264___hd_1080p pro-device-xbox360___h264___hd_720p
        device_lenovo|pro-device-lenovo_a pro-device-lenovo_a_tab
        device_blackberry|pro-device-blackberry_bold_9900_9930 pro-device-blackberry_playbook pro-device-blackberry_bold_9650__9780
        device_google_nexus|pro-device-google_pixel_2 pro-device-google_nexus_10 pro-device-google_nexus_5
        device_htc|pro-device-htc_one_m9 pro-device-htc_one_desire_310 pro-device-htc_one_m8 pro-device-htc_flyer pro-device-htc_sensation pro-device-htc_one pro-device-htc_desire pro-device-htc_evo_3d
        device_motorola|pro-device-motorola_moto_g pro-device-motorola_xoom pro-device-motorola_atrix
        device_iriver|pro-device-iriver_e150 pro-device-iriver___audio_only
        device_cowon|pro-device-cowon_a3 pro-device-cowon_q5___n3___p5 pro-device-cowon___audio_only
        device_sandisk_sansa|pro-device-sandisk_sansa pro-device-sandisk_sansa_hq pro-device-sandisk_sansa___audio_only
        device_tablet_pc|pro-device-motorola_xoom pro-device-blackberry_playbook pro-device-htc_flyer pro-device-google_nexus_10 pro-device-sony_xperia_z2_tab pro-device-samsung_galaxy_tab_pro__ pro-device-samsung_galaxy_tab_s__ pro-device-samsung_galaxy_tab_4__ pro-device-lenovo_a_tab
        device_mobile_phone|pro-device-mobile_phone_3gp___176x144 pro-device-mobile_phone_3gp___352x288 pro-device-mobile_phone_3g2___176x144 pro-device-mobile_phone_3g2___352x288 pro-device-mobile_phone_mpeg_4___176x144 pro-device-mobile_phone_mpeg_4___320x240
        """;
    /// <summary>
    /// Each entry is one device preset, and its Families tags decide which brand groups list it. A
    /// profile with two tags, such as BlackBerry PlayBook with device_blackberry and
    /// device_tablet_pc, shows up in both groups. Array order is the order of All, and inside a
    /// family it is the order of profiles that the family's order row does not name. A tag that
    /// matches no definition in CreateFamilies leaves the profile in All but in no family. Entries
    /// with a null Video and an .mp3 extension become presets flagged as having no video. Every Id
    /// must be unique for ProfileById to build.
    /// </summary>
    private static readonly DeviceProfile[] Profiles =
    [
        new DeviceProfile("pro-device-archos_404_405", "Archos 404/405", ".wmv", "wmv2", "wmav2", "320x240", "25 fps", 500, 128, "Auto", 0, 2, 320, 240, false, true, true, ["device_archos"]),
        new DeviceProfile("pro-device-apple_tv_1_2_gen", "Apple TV 1st and 2nd gen.", ".mp4", "libx264", "aac", "1280x720", "Same as source", 5679, 128, "main", 0, 2, 1280, 720, false, true, true, ["device_apple", "device_tvs"]),
        new DeviceProfile("pro-device-apple_tv_4k", "Apple TV 4K", ".mp4", "libx264", "aac", "Same as source", "Same as source", 5679, 128, "main", 0, 2, 1280, 720, false, true, true, ["device_apple", "device_tvs"]),
        new DeviceProfile("pro-device-apple_tv_3_4_gen", "Apple TV 3rd and 4th gen.", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 5679, 128, "main", 0, 2, 1920, 1080, true, true, true, ["device_apple", "device_tvs"]),
        new DeviceProfile("pro-device-apple___audio_only", "Apple - Audio only", ".mp3", null, "libmp3lame", "Same as source", "Same as source", 4000, 192, "Auto", 0, 2, 1920, 1080, false, false, true, ["device_apple"]),
        new DeviceProfile("pro-device-psp_video", "PSP Video", ".mp4", "libx264", "aac", "480x272", "30 fps", 921, 96, "baseline", 44100, 2, 480, 272, false, true, false, ["device_sony_playstation"]),
        new DeviceProfile("pro-device-psp_video_for_tv", "PSP Video for TV", ".mp4", "libx264", "aac", "720x480", "30 fps", 2527, 96, "baseline", 44100, 2, 720, 480, false, true, false, ["device_sony_playstation"]),
        new DeviceProfile("pro-device-ps3_dvd_quality__pal_", "PS3 DVD Quality (PAL)", ".wmv", "wmv2", "wmav2", "720x576", "25 fps", 976, 192, "Auto", 48000, 2, 720, 576, false, false, false, ["device_sony_playstation"]),
        new DeviceProfile("pro-device-ps3_dvd_quality__ntsc_", "PS3 DVD Quality (NTSC)", ".wmv", "wmv2", "wmav2", "720x480", "29.97 fps", 976, 192, "Auto", 48000, 2, 720, 480, false, false, false, ["device_sony_playstation"]),
        new DeviceProfile("pro-device-sandisk_sansa___audio_only", "SanDisk Sansa - Audio Only", ".mp3", null, "libmp3lame", "Same as source", "Same as source", 4000, 224, "Auto", 0, 2, 1920, 1080, false, false, true, ["device_sandisk_sansa"]),
        new DeviceProfile("pro-device-cowon___audio_only", "Cowon - Audio Only", ".mp3", null, "libmp3lame", "Same as source", "Same as source", 4000, 224, "Auto", 0, 2, 1920, 1080, false, false, true, ["device_cowon"]),
        new DeviceProfile("pro-device-mobile_phone_3gp___176x144", "Mobile Phone 3GP - 176x144", ".3gp", "h263", "aac", "176x144", "15 fps", 128, 32, "Auto", 8000, 1, 176, 144, false, true, true, ["device_mobile_phone"]),
        new DeviceProfile("pro-device-mobile_phone_3g2___176x144", "Mobile Phone 3G2 - 176x144", ".3g2", "h263", "aac", "176x144", "15 fps", 89, 32, "Auto", 8000, 1, 176, 144, false, true, true, ["device_mobile_phone"]),
        new DeviceProfile("pro-device-mobile_phone_mpeg_4___176x144", "Mobile Phone MPEG-4 - 176x144", ".mp4", "mpeg4", "aac", "176x144", "15 fps", 221, 128, "Auto", 0, 2, 176, 144, false, true, true, ["device_mobile_phone"]),
        new DeviceProfile("pro-device-mobile_phone_mpeg_4___320x240", "Mobile Phone MPEG-4 - 320x240", ".mp4", "mpeg4", "aac", "320x240", "15 fps", 719, 128, "Auto", 0, 2, 320, 240, false, true, true, ["device_mobile_phone"]),
        new DeviceProfile("pro-device-nokia___320x240", "Nokia - 320x240", ".mp4", "mpeg4", "aac", "320x240", "15 fps", 719, 128, "Auto", 0, 2, 320, 240, false, true, true, ["device_nokia"]),
        new DeviceProfile("pro-device-nokia___640x480", "Nokia - 640x480", ".mp4", "libx264", "aac", "640x480", "15 fps", 1623, 128, "baseline", 0, 2, 640, 480, false, true, true, ["device_nokia"]),
        new DeviceProfile("pro-device-nokia_n86__n85__n82__n81", "Nokia N86, N85, N82, N81", ".mp4", "libx264", "aac", "320x240", "15 fps", 359, 128, "baseline", 0, 2, 320, 240, false, true, true, ["device_nokia"]),
        new DeviceProfile("pro-device-nokia_xpressmusic_5800__5530", "Nokia XpressMusic 5800, 5530", ".mp4", "mpeg4", "aac", "640x360", "25 fps", 2968, 128, "Auto", 0, 2, 640, 360, false, true, true, ["device_nokia"]),
        new DeviceProfile("pro-device-nokia_x6__x7", "Nokia X6, X7", ".mp4", "mpeg4", "aac", "640x360", "25 fps", 2968, 128, "Auto", 0, 2, 640, 360, false, true, true, ["device_nokia"]),
        new DeviceProfile("pro-device-sandisk_sansa", "SanDisk Sansa", ".avi", "mpeg4", "aac", "320x240", "25 fps", 512, 256, "Auto", 0, 2, 320, 240, false, true, true, ["device_sandisk_sansa"]),
        new DeviceProfile("pro-device-sandisk_sansa_hq", "SanDisk Sansa HQ", ".avi", "mpeg4", "aac", "640x480", "25 fps", 3857, 256, "Auto", 0, 2, 640, 480, false, true, true, ["device_sandisk_sansa"]),
        new DeviceProfile("pro-device-archos_av500_700", "Archos AV500/700", ".avi", "mpeg4", "aac", "480x272", "25 fps", 1716, 256, "Auto", 0, 2, 480, 272, false, true, true, ["device_archos"]),
        new DeviceProfile("pro-device-samsung_star_s5230", "Samsung Star S5230", ".mp4", "mpeg4", "aac", "400x240", "15 fps", 906, 128, "Auto", 0, 2, 400, 240, false, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-samsung_jet_s8000", "Samsung Jet S8000", ".mp4", "mpeg4", "aac", "544x320", "25 fps", 2276, 128, "Auto", 0, 2, 544, 320, false, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-nokia_xpressmusic_5320__5220", "Nokia XpressMusic 5320, 5220", ".mp4", "mpeg4", "aac", "320x240", "15 fps", 719, 128, "Auto", 0, 2, 320, 240, false, true, true, ["device_nokia"]),
        new DeviceProfile("pro-device-lg_prime", "LG Prime", ".mp4", "mpeg4", "aac", "320x240", "25 fps", 999, 128, "Auto", 0, 2, 320, 240, false, true, true, ["device_lg"]),
        new DeviceProfile("pro-device-lg_bliss_ux700", "LG Bliss UX700", ".mp4", "mpeg4", "aac", "400x240", "25 fps", 1258, 128, "Auto", 0, 2, 400, 240, false, true, true, ["device_lg"]),
        new DeviceProfile("pro-device-mobile_phone_3gp___352x288", "Mobile Phone 3GP - 352x288", ".3gp", "h263", "aac", "352x288", "15 fps", 448, 32, "Auto", 8000, 1, 352, 288, false, true, true, ["device_mobile_phone"]),
        new DeviceProfile("pro-device-mobile_phone_3g2___352x288", "Mobile Phone 3G2 - 352x288", ".3g2", "h263", "aac", "352x288", "15 fps", 498, 32, "Auto", 8000, 1, 352, 288, false, true, true, ["device_mobile_phone"]),
        new DeviceProfile("pro-device-ipod_classic", "iPod Classic", ".mp4", "libx264", "aac", "320x240", "30 fps", 499, 128, "baseline", 0, 2, 320, 240, false, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-ipod_touch_1_3g", "iPod Touch 1-3G", ".mp4", "libx264", "aac", "480x320", "30 fps", 1101, 128, "baseline", 0, 2, 480, 320, false, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-ipod_touch_4g", "iPod Touch 4G", ".mp4", "libx264", "aac", "1280x720", "30 fps", 4246, 128, "main", 0, 2, 1280, 720, false, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-ipod_touch_5g", "iPod Touch 5G", ".mp4", "libx264", "aac", "1280x720", "30 fps", 4874, 128, "main", 0, 2, 1280, 720, false, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-iphone_1_3gs", "iPhone 1-3GS", ".mp4", "libx264", "aac", "480x320", "25 fps", 1101, 128, "baseline", 0, 2, 480, 320, false, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-ps3_h_264_video", "PS3 H.264 Video", ".mp4", "libx264", "aac", "720x480", "29.97 fps", 2527, 192, "main", 44100, 2, 720, 480, false, true, false, ["device_sony_playstation"]),
        new DeviceProfile("pro-device-ps3_h_264_hd_video", "PS3 H.264 HD Video", ".mp4", "libx264", "aac", "1280x720", "29.97 fps", 5842, 192, "main", 44100, 2, 1280, 720, false, true, false, ["device_sony_playstation"]),
        new DeviceProfile("pro-device-nokia___176x144", "Nokia - 176x144", ".mp4", "mpeg4", "aac", "176x144", "15 fps", 221, 128, "Auto", 0, 2, 176, 144, false, true, true, ["device_nokia"]),
        new DeviceProfile("pro-device-cowon_a3", "Cowon A3", ".mp4", "mpeg4", "libmp3lame", "544x320", "Same as source", 2276, 128, "Auto", 0, 2, 544, 320, false, true, true, ["device_cowon"]),
        new DeviceProfile("pro-device-iriver_e150", "iriver E150", ".avi", "mpeg4", "aac", "320x240", "25 fps", 999, 256, "Auto", 0, 2, 320, 240, false, true, true, ["device_iriver"]),
        new DeviceProfile("pro-device-cowon_q5___n3___p5", "Cowon Q5 / N3 / P5", ".avi", "mpeg4", "aac", "544x320", "Same as source", 2276, 256, "Auto", 0, 2, 544, 320, false, true, true, ["device_cowon"]),
        new DeviceProfile("pro-device-ipod_nano_5g", "iPod Nano 5G", ".mp4", "libx264", "aac", "376x240", "25 fps", 604, 128, "baseline", 0, 2, 376, 240, false, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-ipod_nano_7g", "iPod Nano 7G", ".mp4", "libx264", "aac", "432x240", "25 fps", 710, 128, "baseline", 0, 2, 432, 240, false, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-archos_7", "Archos 7", ".avi", "mpeg4", "aac", "544x320", "25 fps", 2276, 256, "Auto", 0, 2, 544, 320, false, true, true, ["device_archos"]),
        new DeviceProfile("pro-device-blackberry_playbook", "BlackBerry PlayBook", ".mp4", "libx264", "aac", "1024x600", "25 fps", 4246, 128, "main", 0, 2, 1024, 600, false, true, true, ["device_blackberry", "device_tablet_pc"]),
        new DeviceProfile("pro-device-htc_flyer", "HTC Flyer", ".mp4", "libx264", "aac", "1024x600", "30 fps", 4246, 224, "main", 0, 2, 1024, 600, false, true, true, ["device_htc", "device_tablet_pc"]),
        new DeviceProfile("pro-device-htc_sensation", "HTC Sensation", ".mp4", "libx264", "aac", "960x540", "30 fps", 3668, 224, "main", 0, 2, 960, 540, false, true, true, ["device_htc"]),
        new DeviceProfile("pro-device-samsung_galaxy_grand_prime", "Samsung Galaxy Grand Prime", ".mp4", "libx264", "aac", "960x540", "30 fps", 3668, 224, "main", 0, 2, 960, 540, false, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-motorola_xoom", "Motorola XOOM", ".mp4", "libx264", "aac", "1280x800", "25 fps", 6295, 192, "main", 0, 2, 1280, 800, false, true, true, ["device_motorola", "device_tablet_pc"]),
        new DeviceProfile("pro-device-samsung_charge", "Samsung Charge", ".mp4", "libx264", "aac", "800x480", "25 fps", 2792, 128, "main", 0, 2, 800, 480, false, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-samsung_galaxy_tab_2_8_10_1__", "Samsung Galaxy Tab 2 (8'', 10.1'')", ".mp4", "libx264", "aac", "1280x800", "30 fps", 6295, 192, "main", 0, 2, 1280, 800, false, true, true, ["device_samsung", "device_tablet_pc"]),
        new DeviceProfile("pro-device-windows_phone_8___800x480", "Windows Phone 8 - 800x480", ".mp4", "libx264", "aac", "800x480", "25 fps", 2792, 192, "main", 0, 2, 800, 480, false, true, true, ["device_windows_phone_8"]),
        new DeviceProfile("pro-device-sony_xperia_z__zl__z1", "Sony Xperia Z, ZL, Z1", ".mp4", "libx264", "aac", "1280x720", "25 fps", 2967, 128, "main", 0, 2, 1280, 720, false, true, true, ["device_sony"]),
        new DeviceProfile("pro-device-sony_xperia_tablet_z", "Sony Xperia Tablet Z", ".mp4", "libx264", "aac", "1280x720", "25 fps", 2967, 128, "main", 0, 2, 1280, 720, false, true, true, ["device_sony"]),
        new DeviceProfile("pro-device-lg_optimus", "LG Optimus", ".mp4", "libx264", "aac", "800x480", "25 fps", 2792, 128, "main", 0, 2, 800, 480, false, true, true, ["device_lg"]),
        new DeviceProfile("pro-device-lg_optimus_g2", "LG Optimus G2", ".mp4", "libx264", "aac", "1280x720", "25 fps", 9000, 128, "main", 0, 2, 1280, 720, false, true, true, ["device_lg"]),
        new DeviceProfile("pro-device-lg_optimus_4x_hd", "LG Optimus 4X HD", ".mp4", "libx264", "aac", "1280x720", "25 fps", 5842, 128, "main", 0, 2, 1280, 720, false, true, true, ["device_lg"]),
        new DeviceProfile("pro-device-blackberry_bold_9650__9780", "BlackBerry Bold 9650, 9780, 9790", ".mp4", "mpeg4", "aac", "480x360", "25 fps", 2259, 128, "Auto", 0, 2, 480, 360, false, true, true, ["device_blackberry"]),
        new DeviceProfile("pro-device-ipad_mini_retina", "iPad Mini Retina", ".mp4", "libx264", "aac", "1280x720", "Same as source", 5842, 224, "main", 0, 2, 1280, 720, true, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-ipad_air", "iPad Air", ".mp4", "libx264", "aac", "1280x720", "Same as source", 5842, 224, "main", 0, 2, 1280, 720, true, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-ipad_pro", "iPad Pro 9.7 / 10.5 / 12.9", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 5842, 224, "main", 0, 2, 1920, 1080, true, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-ipad_air_2", "iPad Air 2", ".mp4", "libx264", "aac", "1280x720", "Same as source", 5842, 224, "main", 0, 2, 1280, 720, true, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-ipad_3__ipad_4", "iPad 3, iPad 4", ".mp4", "libx264", "aac", "1280x720", "Same as source", 5842, 224, "main", 0, 2, 1280, 720, true, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-ipad_9_7", "iPad 9.7", ".mp4", "libx264", "aac", "Same as source", "Same as source", 5842, 224, "main", 0, 2, 1280, 720, false, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-explay_hd_quad", "Explay HD Quad", ".mp4", "libx264", "aac", "1280x720", "30 fps", 5842, 224, "main", 0, 2, 1280, 720, false, true, true, ["device_explay"]),
        new DeviceProfile("pro-device-explay___480x272", "Explay - 480x272", ".mp4", "libx264", "aac", "480x272", "30 fps", 921, 224, "baseline", 0, 2, 480, 272, false, true, true, ["device_explay"]),
        new DeviceProfile("pro-device-explay_navigator__vision", "Explay Navigator, Vision", ".mp4", "libx264", "aac", "960x540", "30 fps", 3668, 224, "main", 0, 2, 960, 540, false, true, true, ["device_explay"]),
        new DeviceProfile("pro-device-explay_surf__polo", "Explay Surf, Polo", ".mp4", "libx264", "aac", "854x480", "30 fps", 2967, 224, "main", 0, 2, 854, 480, false, true, true, ["device_explay"]),
        new DeviceProfile("pro-device-bbk_media_player___544x320", "BBK Media Player - 544x320 (MKV)", ".mkv", "libx264", "aac", "544x320", "25 fps", 1260, 256, "main", 44100, 2, 544, 320, false, true, false, ["device_bbk"]),
        new DeviceProfile("pro-device-bbk_media_player___800x480", "BBK Media Player - 800x480 (MKV)", ".mkv", "libx264", "aac", "800x480", "25 fps", 2792, 256, "main", 44100, 2, 800, 480, false, true, false, ["device_bbk"]),
        new DeviceProfile("pro-device-bbk_media_player___544x320_avi", "BBK Media Player - 544x320 (AVI)", ".avi", "libx264", "aac", "544x320", "25 fps", 1260, 256, "main", 44100, 2, 544, 320, false, true, false, ["device_bbk"]),
        new DeviceProfile("pro-device-bbk_media_player___800x480_avi", "BBK Media Player - 800x480 (AVI)", ".avi", "libx264", "aac", "800x480", "25 fps", 2792, 256, "main", 44100, 2, 800, 480, false, true, false, ["device_bbk"]),
        new DeviceProfile("pro-device-playstation_vita", "PlayStation Vita", ".mp4", "libx264", "aac", "960x544", "30 fps", 3692, 128, "main", 32000, 2, 960, 544, false, true, false, ["device_sony_playstation"]),
        new DeviceProfile("pro-device-google_nexus_5", "Google Nexus 5", ".mp4", "libx264", "aac", "1280x720", "Same as source", 6295, 192, "main", 0, 2, 1280, 720, true, true, true, ["device_google_nexus"]),
        new DeviceProfile("pro-device-google_nexus_10", "Google Nexus 10", ".mp4", "libx264", "aac", "2560x1600", "Same as source", 5842, 192, "main", 0, 2, 2560, 1600, true, true, true, ["device_google_nexus", "device_tablet_pc"]),
        new DeviceProfile("pro-device-google_pixel_2_xl", "Google Pixel 2 XL", ".mp4", "libx264", "aac", "2560x1440", "Same as source", 5842, 192, "main", 0, 2, 2560, 1440, true, true, true, ["device_google_nexus"]),
        new DeviceProfile("pro-device-google_pixel_2", "Google Pixel 2", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 5842, 192, "main", 0, 2, 1920, 1080, true, true, true, ["device_google_nexus"]),
        new DeviceProfile("pro-device-samsung_galaxy_note", "Samsung Galaxy Note", ".mp4", "libx264", "aac", "1280x800", "30 fps", 6295, 192, "main", 0, 2, 1280, 800, false, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-htc_one", "HTC One", ".mp4", "libx264", "aac", "1280x720", "30 fps", 9000, 192, "main", 0, 2, 1280, 720, false, true, true, ["device_htc"]),
        new DeviceProfile("pro-device-motorola_moto_g", "Motorola Moto G", ".mp4", "libx264", "aac", "1280x720", "25 fps", 2967, 128, "main", 0, 2, 1280, 720, false, true, true, ["device_motorola"]),
        new DeviceProfile("pro-device-htc_desire", "HTC Desire", ".mp4", "libx264", "aac", "800x480", "30 fps", 2792, 192, "main", 0, 2, 800, 480, false, true, true, ["device_htc"]),
        new DeviceProfile("pro-device-htc_evo_3d", "HTC EVO 3D", ".mp4", "libx264", "aac", "960x540", "30 fps", 3668, 192, "main", 0, 2, 960, 540, false, true, true, ["device_htc"]),
        new DeviceProfile("pro-device-sony_xperia_s", "Sony Xperia S", ".mp4", "libx264", "aac", "1280x720", "Same as source", 5842, 192, "main", 0, 2, 1280, 720, false, true, true, ["device_sony"]),
        new DeviceProfile("pro-device-sony_xperia_xa2_xz2", "Sony Xperia XA2+, XZ2, XZ Compact", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 5842, 192, "main", 0, 2, 1920, 1080, true, true, true, ["device_sony"]),
        new DeviceProfile("pro-device-motorola_atrix", "Motorola ATRIX", ".mp4", "libx264", "aac", "960x540", "25 fps", 3668, 192, "main", 0, 2, 960, 540, false, true, true, ["device_motorola"]),
        new DeviceProfile("pro-device-iphone_4__4s", "iPhone 4, 4S", ".mp4", "libx264", "aac", "960x640", "Same as source", 4246, 192, "main", 0, 2, 960, 640, true, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-samsung_galaxy_s_ii", "Samsung Galaxy S II", ".mp4", "libx264", "aac", "800x480", "Same as source", 2792, 192, "main", 0, 2, 800, 480, false, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-samsung_galaxy_s_iii", "Samsung Galaxy S III", ".mp4", "libx264", "aac", "1200x720", "Same as source", 5571, 192, "main", 0, 2, 1200, 720, false, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-samsung_galaxy_note_3", "Samsung Galaxy Note 3", ".mp4", "libx264", "aac", "1280x720", "Same as source", 9000, 192, "main", 0, 2, 1280, 720, true, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-samsung_galaxy_note_4_5_edge", "Samsung Galaxy Note 4, 5, Edge", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 9000, 192, "main", 0, 2, 1920, 1080, true, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-samsung_galaxy_s4", "Samsung Galaxy S4", ".mp4", "libx264", "aac", "1280x720", "Same as source", 9000, 192, "main", 0, 2, 1280, 720, false, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-iphone_5", "iPhone 5", ".mp4", "libx264", "aac", "1136x640", "Same as source", 4874, 192, "main", 0, 2, 1136, 640, true, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-iphone_5c", "iPhone 5C", ".mp4", "libx264", "aac", "1136x640", "Same as source", 4874, 192, "main", 0, 2, 1136, 640, true, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-iphone_5s", "iPhone 5s", ".mp4", "libx264", "aac", "1136x640", "Same as source", 4874, 192, "main", 0, 2, 1136, 640, true, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-samsung_galaxy_tab_3_7_0__", "Samsung Galaxy Tab 3 (7'')", ".mp4", "libx264", "aac", "1024x600", "30 fps", 6295, 192, "baseline", 0, 2, 1024, 600, false, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-samsung_galaxy_tab_2_7_0__", "Samsung Galaxy Tab 2 (7'')", ".mp4", "libx264", "aac", "1024x600", "30 fps", 4246, 192, "baseline", 0, 2, 1024, 600, false, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-samsung_galaxy_tab_3_8_10_1__", "Samsung Galaxy Tab 3 (8'', 10.1'')", ".mp4", "libx264", "aac", "1280x800", "30 fps", 6295, 224, "baseline", 0, 2, 1280, 800, false, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-ipad_mini", "iPad mini", ".mp4", "libx264", "aac", "1024x768", "30 fps", 5185, 192, "main", 0, 2, 1024, 768, false, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-ipad_mini_4", "iPad mini 4", ".mp4", "libx264", "aac", "1280x720", "Same as source", 5842, 224, "main", 0, 2, 1280, 720, true, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-ipad__ipad_2", "iPad, iPad 2", ".mp4", "libx264", "aac", "1024x768", "Same as source", 5185, 192, "baseline", 0, 2, 1024, 768, false, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-android___320x240", "Android - 320x240", ".mp4", "libx264", "aac", "320x240", "Same as source", 499, 128, "baseline", 0, 2, 320, 240, false, true, true, ["device_android"]),
        new DeviceProfile("pro-device-android___480x320", "Android - 480x320", ".mp4", "libx264", "aac", "480x320", "Same as source", 1101, 128, "baseline", 0, 2, 480, 320, false, true, true, ["device_android"]),
        new DeviceProfile("pro-device-android___854x480", "Android - 854x480", ".mp4", "libx264", "aac", "854x480", "Same as source", 2967, 128, "baseline", 0, 2, 854, 480, false, true, true, ["device_android"]),
        new DeviceProfile("pro-device-android___800x600", "Android - 800x600", ".mp4", "libx264", "aac", "800x600", "Same as source", 3426, 128, "baseline", 0, 2, 800, 600, false, true, true, ["device_android"]),
        new DeviceProfile("pro-device-android___960x540", "Android - 960x540", ".mp4", "libx264", "aac", "960x540", "Same as source", 3668, 128, "baseline", 0, 2, 960, 540, false, true, true, ["device_android"]),
        new DeviceProfile("pro-device-android___1024x600", "Android - 1024x600", ".mp4", "libx264", "aac", "1024x600", "Same as source", 4246, 128, "baseline", 0, 2, 1024, 600, false, true, true, ["device_android"]),
        new DeviceProfile("pro-device-android___1280x800", "Android - 1280x800", ".mp4", "libx264", "aac", "1280x800", "Same as source", 6295, 128, "baseline", 0, 2, 1280, 800, false, true, true, ["device_android"]),
        new DeviceProfile("pro-device-android___2560x1440", "Android - 2560x1440", ".mp4", "libx264", "aac", "2560x1440", "Same as source", 9176, 128, "baseline", 0, 2, 2560, 1440, false, true, true, ["device_android"]),
        new DeviceProfile("pro-device-xiaomi_redmi_series", "Xiaomi Redmi Series", ".mp4", "libx264", "aac", "1280x720", "Same as source", 5842, 128, "baseline", 0, 2, 1280, 720, false, true, true, ["device_xiaomi"]),
        new DeviceProfile("pro-device-xiaomi_redmi_note_series", "Xiaomi Redmi Note Series", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 9176, 128, "baseline", 0, 2, 1920, 1080, false, true, true, ["device_xiaomi"]),
        new DeviceProfile("pro-device-xiaomi_mi_series", "Xiaomi Mi Series", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 9176, 128, "baseline", 0, 2, 1920, 1080, false, true, true, ["device_xiaomi"]),
        new DeviceProfile("pro-device-xiaomi_mi_pad_series", "Xiaomi Mi Pad Series", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 9176, 128, "baseline", 0, 2, 1920, 1080, false, true, true, ["device_xiaomi"]),
        new DeviceProfile("pro-device-huawei_honor_7_8", "Huawei Honor 7, 8, 9", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 9176, 128, "baseline", 0, 2, 1920, 1080, false, true, true, ["device_huawei"]),
        new DeviceProfile("pro-device-huawei_p20_pro", "Huawei P20 Pro", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 9176, 128, "baseline", 0, 2, 1920, 1080, true, true, true, ["device_huawei"]),
        new DeviceProfile("pro-device-huawei_mate_8", "Huawei Mate 8", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 9176, 128, "baseline", 0, 2, 1920, 1080, false, true, true, ["device_huawei"]),
        new DeviceProfile("pro-device-huawei_honor_5x", "Huawei Honor 5X", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 9176, 128, "baseline", 0, 2, 1920, 1080, false, true, true, ["device_huawei"]),
        new DeviceProfile("pro-device-huawei_mediapad_series", "Huawei Mediapad Series", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 9176, 128, "baseline", 0, 2, 1920, 1080, false, true, true, ["device_huawei"]),
        new DeviceProfile("pro-device-kindle_fire___hd_8_9__", "Kindle Fire - HD 8.9''", ".mp4", "libx264", "aac", "1280x720", "Same as source", 9176, 128, "main", 0, 2, 1280, 720, true, true, true, ["device_amazon_kindle"]),
        new DeviceProfile("pro-device-kindle___audio_only", "Kindle - Audio only", ".mp3", null, "libmp3lame", "Same as source", "Same as source", 4000, 256, "Auto", 44100, 2, 1920, 1080, false, false, false, ["device_amazon_kindle"]),
        new DeviceProfile("pro-device-iriver___audio_only", "iriver - Audio only", ".mp3", null, "libmp3lame", "Same as source", "Same as source", 4000, 256, "Auto", 0, 2, 1920, 1080, false, false, true, ["device_iriver"]),
        new DeviceProfile("pro-device-samsung_galaxy_tab_4__", "Samsung Galaxy Tab 4", ".mp4", "libx264", "aac", "1280x800", "30 fps", 6295, 224, "baseline", 0, 2, 1280, 800, true, true, true, ["device_samsung", "device_tablet_pc"]),
        new DeviceProfile("pro-device-samsung_galaxy_tab_s__", "Samsung Galaxy Tab S", ".mp4", "libx264", "aac", "1280x800", "30 fps", 6295, 224, "baseline", 0, 2, 1280, 800, true, true, true, ["device_samsung", "device_tablet_pc"]),
        new DeviceProfile("pro-device-samsung_galaxy_tab_pro__", "Samsung Galaxy Tab Pro", ".mp4", "libx264", "aac", "1280x800", "30 fps", 6295, 224, "baseline", 0, 2, 1280, 800, true, true, true, ["device_samsung", "device_tablet_pc"]),
        new DeviceProfile("pro-device-samsung_galaxy_tab_s3", "Samsung Galaxy Tab S3 - 9.7", ".mp4", "libx264", "aac", "Same as source", "30 fps", 6295, 224, "baseline", 0, 2, 1280, 800, false, true, true, ["device_samsung", "device_tablet_pc"]),
        new DeviceProfile("pro-device-samsung_galaxy_note_2014__", "Samsung Galaxy Note 2014 Edition", ".mp4", "libx264", "aac", "1280x800", "30 fps", 6295, 224, "baseline", 0, 2, 1280, 800, true, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-lg_g_3", "LG G 3", ".mp4", "libx264", "aac", "1280x720", "25 fps", 2792, 128, "main", 0, 2, 1280, 720, true, true, true, ["device_lg"]),
        new DeviceProfile("pro-device-lg_g_pad", "LG G Pad", ".mp4", "libx264", "aac", "1280x800", "25 fps", 2792, 128, "main", 0, 2, 1280, 800, true, true, true, ["device_lg"]),
        new DeviceProfile("pro-device-sony_4ktv_", "Sony - Ultra HD (4K) TV 2160p", ".mp4", "mpeg4", "libmp3lame", "3840x2160", "Same as source", 9039, 192, "Auto", 0, 0, 3840, 2160, false, true, true, ["device_tvs"]),
        new DeviceProfile("pro-device-sony_hdtv_1080", "Sony - HDTV", ".mp4", "mpeg4", "libmp3lame", "1920x1080", "Same as source", 9039, 192, "Auto", 0, 0, 1920, 1080, true, true, true, ["device_tvs"]),
        new DeviceProfile("pro-device-samsung_hdtv_1080", "Samsung HD TV", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 1028, 192, "main", 0, 0, 1920, 1080, true, true, true, ["device_tvs"]),
        new DeviceProfile("pro-device-samsung_4ktv_", "Samsung Ultra HD (4K) TV", ".mp4", "libx264", "aac", "3840x2160", "Same as source", 1028, 192, "main", 0, 0, 3840, 2160, false, true, true, ["device_tvs"]),
        new DeviceProfile("pro-device-sharp_hd_1080", "Sharp AQUOS Q HD TV", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 1028, 192, "main", 0, 0, 1920, 1080, true, true, true, ["device_tvs"]),
        new DeviceProfile("pro-device-sharp_4ktv_", "Sharp AQUOS 4K TV", ".mp4", "libx264", "aac", "3840x2160", "Same as source", 1028, 192, "main", 0, 0, 3840, 2160, false, true, true, ["device_tvs"]),
        new DeviceProfile("pro-device-panasonic_hdtv_1080", "Panasonic HD TV", ".mp4", "mpeg4", "aac", "1920x1080", "Same as source", 9039, 192, "Auto", 0, 0, 1920, 1080, true, true, true, ["device_tvs"]),
        new DeviceProfile("pro-device-panasonic_4ktv_", "Panasonic - Ultra HD (4K) TV 2160p", ".mp4", "mpeg4", "aac", "3840x2160", "Same as source", 9039, 192, "Auto", 0, 0, 3840, 2160, false, true, true, ["device_tvs"]),
        new DeviceProfile("pro-device-lg_hdtv_1080", "LG HD TV", ".mp4", "mpeg4", "aac", "1920x1080", "Same as source", 9039, 192, "Auto", 0, 0, 1920, 1080, true, true, true, ["device_tvs"]),
        new DeviceProfile("pro-device-lg_4ktv_", "LG - Ultra HD (4K) TV 2160p", ".mp4", "mpeg4", "aac", "3840x2160", "Same as source", 9039, 192, "Auto", 0, 0, 3840, 2160, false, true, true, ["device_tvs"]),
        new DeviceProfile("pro-device-philips_hdtv_1080", "Philips HD TV", ".mp4", "mpeg4", "aac", "1920x1080", "Same as source", 9039, 192, "Auto", 0, 0, 1920, 1080, true, true, true, ["device_tvs"]),
        new DeviceProfile("pro-device-philips_4ktv_", "Philips - Ultra HD (4K) TV 2160p", ".mp4", "mpeg4", "aac", "3840x2160", "Same as source", 9039, 192, "Auto", 0, 0, 3840, 2160, false, true, true, ["device_tvs"]),
        new DeviceProfile("pro-device-iphone_6", "iPhone 6", ".mp4", "libx264", "aac", "1280x720", "Same as source", 4874, 192, "main", 0, 2, 1280, 720, true, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-iphone_6s", "iPhone 6s", ".mp4", "libx264", "aac", "1280x720", "Same as source", 4874, 192, "main", 0, 2, 1280, 720, true, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-iphone_6_plus", "iPhone 6 Plus", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 4874, 192, "main", 0, 2, 1920, 1080, true, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-iphone_6s_plus", "iPhone 6s Plus", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 4874, 192, "main", 0, 2, 1920, 1080, true, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-iphone_7", "iPhone 7", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 4874, 192, "main", 0, 2, 1920, 1080, true, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-iphone_7_plus", "iPhone 7 Plus", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 4874, 192, "main", 0, 2, 1920, 1080, true, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-iphone_8", "iPhone 8", ".mp4", "libx264", "aac", "Same as source", "Same as source", 4874, 192, "main", 0, 2, 1920, 1080, false, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-iphone_8_plus", "iPhone 8 Plus", ".mp4", "libx264", "aac", "Same as source", "Same as source", 4874, 192, "main", 0, 2, 1920, 1080, false, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-iphone_se", "iPhone SE", ".mp4", "libx264", "aac", "1136x640", "Same as source", 4874, 192, "main", 0, 2, 1136, 640, true, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-iphone_xs_max", "iPhone XS Max", ".mp4", "libx264", "aac", "Same as source", "Same as source", 4874, 192, "main", 0, 2, 1920, 1080, false, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-iphone_xr", "iPhone XR", ".mp4", "libx264", "aac", "1280x720", "Same as source", 4874, 192, "main", 0, 2, 1280, 720, true, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-iphone_xs", "iPhone XS", ".mp4", "libx264", "aac", "Same as source", "Same as source", 4874, 192, "main", 0, 2, 1920, 1080, false, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-sony_xperia_z2", "Sony Xperia Z2", ".mp4", "libx264", "aac", "1280x720", "25 fps", 2967, 128, "main", 0, 2, 1280, 720, true, true, true, ["device_sony"]),
        new DeviceProfile("pro-device-sony_xperia_z3_z4", "Sony Xperia Z3, Z4", ".mp4", "libx264", "aac", "1280x720", "25 fps", 2967, 128, "main", 0, 2, 1280, 720, true, true, true, ["device_sony"]),
        new DeviceProfile("pro-device-sony_xperia_z5", "Sony Xperia Z5, X, XZ", ".mp4", "libx264", "aac", "1920x1080", "25 fps", 2967, 128, "main", 0, 2, 1920, 1080, true, true, true, ["device_sony"]),
        new DeviceProfile("pro-device-samsung_galaxy_s5", "Samsung Galaxy S5", ".mp4", "libx264", "aac", "1280x720", "30 fps", 2527, 128, "main", 0, 2, 1280, 720, true, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-samsung_galaxy_s6_s6_edge_s6_edge_plus", "Samsung Galaxy S6, S6 Edge, S6 Edge+", ".mp4", "libx264", "aac", "1280x720", "30 fps", 2527, 128, "main", 0, 2, 1280, 720, true, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-samsung_galaxy_s7_s7_edge", "Samsung Galaxy S7, S7 Edge", ".mp4", "libx264", "aac", "1920x1080", "30 fps", 2527, 128, "main", 0, 2, 1920, 1080, true, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-samsung_galaxy_s8_s8_plus", "Samsung S8, S8 Plus", ".mp4", "libx264", "aac", "2560x1440", "30 fps", 2527, 128, "main", 0, 2, 2560, 1440, true, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-samsung_galaxy_a6_a7_a8_a9", "Samsung Galaxy A6+/A7/A8/A9", ".mp4", "libx264", "aac", "Same as source", "30 fps", 2527, 128, "main", 0, 2, 1280, 720, false, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-samsung_galaxy_s9_s9_note8_note9", "Samsung Galaxy S9/S9+/Note 8/Note 9", ".mp4", "libx264", "aac", "Same as source", "30 fps", 2527, 128, "main", 0, 2, 1280, 720, false, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-sony_xperia_z2_tab", "Sony Xperia Z2 Tablet", ".mp4", "libx264", "aac", "1280x720", "25 fps", 2967, 128, "main", 0, 2, 1280, 720, true, true, true, ["device_sony", "device_tablet_pc"]),
        new DeviceProfile("pro-device-htc_one_desire_310", "HTC Desire 310", ".mp4", "libx264", "aac", "854x480", "30 fps", 5842, 192, "main", 0, 2, 854, 480, false, true, true, ["device_htc"]),
        new DeviceProfile("pro-device-htc_one_m8", "HTC One (M8)", ".mp4", "libx264", "aac", "1280x720", "30 fps", 5842, 192, "main", 0, 2, 1280, 720, true, true, true, ["device_htc"]),
        new DeviceProfile("pro-device-htc_one_m9", "HTC One (M9)", ".mp4", "libx264", "aac", "1280x720", "30 fps", 5842, 192, "main", 0, 2, 1280, 720, true, true, true, ["device_htc"]),
        new DeviceProfile("pro-device-lenovo_a", "Lenovo A Series", ".mp4", "libx264", "aac", "800x480", "30 fps", 5842, 192, "main", 0, 2, 800, 480, true, true, true, ["device_lenovo"]),
        new DeviceProfile("pro-device-lenovo_a_tab", "Lenovo Tablet A Series", ".mp4", "libx264", "aac", "1280x720", "30 fps", 5842, 192, "main", 0, 2, 1280, 720, true, true, true, ["device_lenovo", "device_tablet_pc"]),
        new DeviceProfile("pro-device-blackberry_bold_9900_9930", "BlackBerry Bold 9900, 9930", ".mp4", "mpeg4", "aac", "640x480", "25 fps", 2259, 128, "Auto", 0, 2, 640, 480, false, true, true, ["device_blackberry"]),
        new DeviceProfile("pro-device-xbox360___h264___hd_720p", "Xbox360 - H.264 - HD 720p", ".mp4", "mpeg4", "aac", "1280x720", "25 fps", 9039, 192, "Auto", 0, 2, 1280, 720, false, true, true, ["device_xbox_360"]),
        new DeviceProfile("pro-device-xbox360___h264___hd_1080p", "Xbox360 - H.264 - Full HD 1080p", ".mp4", "mpeg4", "aac", "1920x1080", "25 fps", 9039, 192, "Auto", 0, 2, 1920, 1080, false, true, true, ["device_xbox_360"]),
        new DeviceProfile("pro-device-xbox360___h264", "Xbox360 - H.264 - Same as input", ".mp4", "mpeg4", "aac", "1920x1080", "25 fps", 9039, 192, "Auto", 0, 2, 1920, 1080, false, true, true, ["device_xbox_360"]),
        new DeviceProfile("pro-device-xboxone___h264___hd_720p", "Xbox One - HD 720p", ".mp4", "mpeg4", "aac", "1280x720", "25 fps", 9039, 192, "Auto", 0, 2, 1280, 720, false, true, true, ["device_xbox_360"]),
        new DeviceProfile("pro-device-xboxone___h264___hd_1080p", "Xbox One - H.264 - Full HD 1080p", ".mp4", "mpeg4", "aac", "1920x1080", "25 fps", 9039, 192, "Auto", 0, 2, 1920, 1080, false, true, true, ["device_xbox_360"]),
        new DeviceProfile("pro-device-xboxone___h264", "Xbox One - Same as input", ".mp4", "mpeg4", "aac", "1920x1080", "25 fps", 9039, 192, "Auto", 0, 2, 1920, 1080, false, true, true, ["device_xbox_360"]),
        new DeviceProfile("pro-device-ps4_h_264_video", "PS4 H.264 Video", ".mp4", "libx264", "aac", "1920x1080", "29.97 fps", 2527, 192, "main", 44100, 2, 1920, 1080, true, true, false, ["device_sony_playstation"]),
        new DeviceProfile("pro-device-nokia_lumia_930", "Nokia Lumia 930", ".mp4", "libx264", "aac", "1280x720", "25 fps", 9000, 128, "main", 0, 2, 1280, 720, false, true, true, ["device_nokia"]),
        new DeviceProfile("pro-device-xiaomi_mi_9t_9t_pro", "Xiaomi Mi 9T / 9T Pro", ".mp4", "libx264", "aac", "2340x1080", "Same as source", 9176, 128, "baseline", 0, 2, 2340, 1080, false, true, true, ["device_xiaomi"]),
        new DeviceProfile("pro-device-xiaomi_mi_6", "Xiaomi Mi 6", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 9176, 128, "baseline", 0, 2, 1920, 1080, false, true, true, ["device_xiaomi"]),
        new DeviceProfile("pro-device-xiaomi_mi_8", "Xiaomi Mi 8", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 9176, 128, "baseline", 0, 2, 1920, 1080, false, true, true, ["device_xiaomi"]),
        new DeviceProfile("pro-device-xiaomi_redmi_note_7", "Xiaomi Redmi Note 7", ".mp4", "libx264", "aac", "1920x1080", "Same as source", 9176, 128, "baseline", 0, 2, 1920, 1080, false, true, true, ["device_xiaomi"]),
        new DeviceProfile("pro-device-xiaomi_mi_note_10", "Xiaomi Mi Note 10", ".mp4", "libx264", "aac", "2340x1080", "Same as source", 9176, 128, "baseline", 0, 2, 2340, 1080, false, true, true, ["device_xiaomi"]),
        new DeviceProfile("pro-device-samsung_galaxy_note_10_plus", "Samsung Galaxy Note 10+ / S10+ / S10", ".mp4", "libx264", "aac", "3040x1440", "30 fps", 2527, 128, "main", 0, 2, 3040, 1440, true, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-samsung_galaxy_note_20", "Samsung Note20/Note20 Ultra", ".mp4", "libx264", "aac", "3088x1440", "30 fps", 2527, 128, "main", 0, 2, 3088, 1440, true, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-samsung_galaxy_s10e", "Samsung Galaxy S10e", ".mp4", "libx264", "aac", "2280x1080", "30 fps", 2527, 128, "main", 0, 2, 2280, 1080, true, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-samsung_galaxy_a10", "Samsung Galaxy A10", ".mp4", "libx264", "aac", "1520x720", "30 fps", 2527, 128, "main", 0, 2, 1520, 720, true, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-samsung_galaxy_s20_s20_ultra", "Samsung Galaxy S20/S20 Ultra", ".mp4", "libx264", "aac", "3200x1440", "30 fps", 2527, 128, "main", 0, 2, 3200, 1440, true, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-samsung_galaxy_tab_s6_s5e_s4", "Samsung Galaxy Tab S6 / S5e / S4", ".mp4", "libx264", "aac", "Same as source", "30 fps", 6295, 224, "baseline", 0, 2, 2560, 1600, false, true, true, ["device_samsung", "device_tablet_pc"]),
        new DeviceProfile("pro-device-samsung_galaxy_j2_core", "Samsung Galaxy J2 core", ".mp4", "libx264", "aac", "960x540", "30 fps", 3668, 224, "main", 0, 2, 960, 540, false, true, true, ["device_samsung"]),
        new DeviceProfile("pro-device-samsung_galaxy_tab_a10_5", "Samsung Galaxy Tab A 10.5", ".mp4", "libx264", "aac", "Same as source", "30 fps", 6295, 224, "baseline", 0, 2, 1920, 1200, false, true, true, ["device_samsung", "device_tablet_pc"]),
        new DeviceProfile("pro-device-honor_10_view", "Honor 10 View", ".mp4", "libx264", "aac", "2160x1080", "Same as source", 9176, 128, "baseline", 0, 2, 2160, 1080, false, true, true, ["device_huawei"]),
        new DeviceProfile("pro-device-huawei_honor_20_20_pro_8x_10", "Honor 20 / 20 Pro / 8X / 10", ".mp4", "libx264", "aac", "2340x1080", "Same as source", 9176, 128, "baseline", 0, 2, 2340, 1080, false, true, true, ["device_huawei"]),
        new DeviceProfile("pro-device-huawei_honor_p30_p30pro", "Huawei P30 / P30 Pro / P smart", ".mp4", "libx264", "aac", "2340x1080", "Same as source", 9176, 128, "baseline", 0, 2, 2340, 1080, true, true, true, ["device_huawei"]),
        new DeviceProfile("pro-device-huawei_mediapad_m5", "Huawei MediaPad M5 / M5 Pro", ".mp4", "libx264", "aac", "2560x1060", "Same as source", 9176, 128, "baseline", 0, 2, 2560, 1060, false, true, true, ["device_huawei"]),
        new DeviceProfile("pro-device-huawei_mediapad_m5_lite", "Huawei MediaPad M5 Lite 8\"", ".mp4", "libx264", "aac", "1200x1920", "Same as source", 9176, 128, "baseline", 0, 2, 1200, 1920, false, true, true, ["device_huawei"]),
        new DeviceProfile("pro-device-huawei_mate_20_20x", "Huawei Mate 20 / 20X", ".mp4", "libx264", "aac", "2244x1080", "Same as source", 9176, 128, "baseline", 0, 2, 2244, 1080, true, true, true, ["device_huawei"]),
        new DeviceProfile("pro-device-huawei_y5_y6", "Huawei Y5 / Y6", ".mp4", "libx264", "aac", "1560x720", "Same as source", 9176, 128, "baseline", 0, 2, 1560, 720, true, true, true, ["device_huawei"]),
        new DeviceProfile("pro-device-huawei_mate_20_pro", "Huawei Mate 20 Pro", ".mp4", "libx264", "aac", "3120x1440", "Same as source", 9176, 128, "baseline", 0, 2, 3120, 1440, true, true, true, ["device_huawei"]),
        new DeviceProfile("pro-device-huawei_p_smart", "Huawei P smart", ".mp4", "libx264", "aac", "2340x1080", "Same as source", 9176, 128, "baseline", 0, 2, 2340, 1080, false, true, true, ["device_huawei"]),
        new DeviceProfile("pro-device-huawei_p40_p40_pro", "Huawei P40/P40Pro", ".mp4", "libx264", "aac", "2340x1080", "Same as source", 9176, 128, "baseline", 0, 2, 2340, 1080, false, true, true, ["device_huawei"]),
        new DeviceProfile("pro-device-meizu_note_9", "Meizu Note 9", ".mp4", "libx264", "aac", "2244x1080", "Same as source", 9176, 128, "baseline", 0, 2, 2244, 1080, false, true, true, ["device_android"]),
        new DeviceProfile("pro-device-asus_zenfone_6", "Asus Zenfone 6", ".mp4", "libx264", "aac", "2340x1080", "Same as source", 9176, 128, "baseline", 0, 2, 2340, 1080, false, true, true, ["device_android"]),
        new DeviceProfile("pro-device-asus_zenfone_5_5z", "Asus Zenfone 5", ".mp4", "libx264", "aac", "2246x1080", "Same as source", 9176, 128, "baseline", 0, 2, 2246, 1080, false, true, true, ["device_android"]),
        new DeviceProfile("pro-device-iphone_xl_pro_max", "iPhone - Original Size", ".mp4", "libx264", "aac", "Same as source", "Same as source", 4874, 192, "main", 0, 2, 2688, 1242, false, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-iphone_xl_pro", "iPhone - up to 2436x1124", ".mp4", "libx264", "aac", "2436x1124", "Same as source", 4874, 192, "main", 0, 2, 2436, 1124, true, true, true, ["device_apple"]),
        new DeviceProfile("pro-device-iphone_xl", "iPhone - up to 1792x828", ".mp4", "libx264", "aac", "1792x828", "Same as source", 4874, 192, "main", 0, 2, 1792, 828, true, true, true, ["device_apple"])
    ];

    /// <summary>
    /// Gives EncodingDefaultsFor a case-sensitive lookup from id to profile without scanning the
    /// array. ToDictionary throws on a repeated key, so two Profiles entries with the same Id would
    /// break initialization of the whole class rather than letting one entry win. Ids that exist
    /// only in family lists, such as "pro-iphone-x" or "device-samsung", are not keys here.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, DeviceProfile> ProfileById = Profiles.ToDictionary(profile => profile.Id, StringComparer.Ordinal);

    /// <summary>
    /// Projects every profile, in Profiles order, into a preset in the "Devices" group; the array
    /// is built once and reused. The description joins the display resolution and frame rate, so
    /// the Archos 404/405 row yields "Playback profile · 320x240 · 25 fps" and an audio-only row
    /// yields "Playback profile · Same as source · Same as source". The video flag is true exactly
    /// when the profile has a video codec. The last string joins name, extension and tags with
    /// spaces, giving "Archos 404/405 .wmv device_archos". Values such as 22 and 700 are the same
    /// for every preset.
    /// </summary>
    public static IReadOnlyList<ConversionPreset> All { get; } = Profiles.Select(profile => new ConversionPreset(
            profile.Id,
            profile.Name,
            $"Playback profile · {profile.Resolution} · {profile.FrameRate}",
            profile.Extension,
            profile.Video,
            profile.Audio,
            22,
            profile.AudioBitrate,
            profile.Video is not null,
            false,
            profile.Resolution,
            profile.FrameRate,
            "Devices",
            EncodingRateMode.AverageBitrate,
            profile.VideoBitrate,
            700,
            false,
            "Balanced constant quality",
            "Variable size; quality controlled",
            null,
            $"{profile.Name} {profile.Extension} {string.Join(' ', profile.Families)}"))
        .ToArray();

    /// <summary>
    /// Built once by CreateFamilies during type initialization. It holds one family per definition
    /// in that method, in the same order, from Apple through Mobile phones. Because it reads
    /// Profiles, it must stay declared after that field.
    /// </summary>
    public static IReadOnlyList<ProFormatFamily> Families { get; } = CreateFamilies();

    /// <summary>
    /// Returns null for any id not in Profiles, including family-only ids such as "pro-iphone-x"; a
    /// null id makes the dictionary lookup throw instead. Each call builds a new options object,
    /// and BitrateType is always "Constant". For libx264, Speed becomes "faster" and Tune "film".
    /// PSP Video thus gets faster, film, baseline, 44100 and 2 channels, with FrameSizeMode
    /// "Original" at 480x272. Mpeg4 and audio-only profiles get "Auto" for both Speed and Tune, and
    /// "Sony - HDTV", whose size limit is on, gets "SmartFit" at 1920x1080 with 0 channels. Width
    /// and Height are copied even when the mode is "Original".
    /// </summary>
    public static ProEncodingOptions? EncodingDefaultsFor(string id) =>
        ProfileById.TryGetValue(id, out var profile)
            ? new ProEncodingOptions
            {
                BitrateType = "Constant",
                AutoVideoBitrate = profile.AutoVideo,
                AutoAudioBitrate = profile.AutoAudio,
                Profile = profile.Profile,
                Speed = profile.Video is "libx264" or "libx265" ? "faster" : "Auto",
                Tune = profile.Video == "libx264" ? "film" : "Auto",
                AudioSampleRate = profile.SampleRate,
                AudioChannels = profile.Channels,
                FrameSizeMode = profile.LimitSize ? "SmartFit" : "Original",
                Width = profile.Width,
                Height = profile.Height
            }
            : null;

    /// <summary>
    /// Each definition pairs a family tag with its label and with extra ids that have no entry in
    /// Profiles. The extras are placed ahead of the tagged profile ids before ordering. Extras with
    /// the pro- prefixes, such as "pro-iphone-x" or "pro-android-1080", are then placed by the
    /// order row, while others, such as "device-samsung" or "device-smart-tv", end up last. For
    /// each definition, the family gets the label, its upper-case form ("SAMSUNG"), a string chosen
    /// by label ("tv-minimal-play" for TVs, "gamepad-2" for Xbox and PlayStation, "smartphone"
    /// otherwise), the "Devices" group and the ordered ids. Families with no extras, such as LG,
    /// hold only tagged profiles.
    /// </summary>
    private static IReadOnlyList<ProFormatFamily> CreateFamilies() =>
    [
        ..new (string Tag, string Label, string[] Ids)[]
        {
            ("device_apple", "Apple", ["pro-iphone-x", "device-apple", "device-apple-hevc-4k"]),
            ("device_android", "Android", ["pro-android-2160", "pro-android-1080", "pro-android-720", "pro-android-480", "device-android", "device-android-hevc-4k"]),
            ("device_samsung", "Samsung", ["device-samsung"]),
            ("device_lg", "LG", []),
            ("device_sony", "Sony", ["device-sony"]),
            ("device_sony_playstation", "PlayStation", ["device-playstation"]),
            ("device_tvs", "TVs", ["device-smart-tv"]),
            ("device_huawei", "Huawei", []),
            ("device_xiaomi", "Xiaomi", []),
            ("device_nokia", "Nokia", ["device-nokia"]),
            ("device_archos", "Archos", []),
            ("device_amazon_kindle", "Amazon Kindle", []),
            ("device_windows_phone_8", "Windows Phone", []),
            ("device_bbk", "BBK", []),
            ("device_explay", "Explay", []),
            ("device_xbox_360", "Xbox", ["device-xbox"]),
            ("device_lenovo", "Lenovo", []),
            ("device_blackberry", "BlackBerry", ["device-blackberry"]),
            ("device_google_nexus", "Google", []),
            ("device_htc", "HTC", []),
            ("device_motorola", "Motorola", []),
            ("device_iriver", "iriver", []),
            ("device_cowon", "Cowon", []),
            ("device_sandisk_sansa", "SanDisk Sansa", []),
            ("device_tablet_pc", "Tablets", []),
            ("device_mobile_phone", "Mobile phones", [])
        }
        .Select(definition => new ProFormatFamily(
            definition.Label,
            definition.Label.ToUpperInvariant(),
            definition.Label == "TVs" ? "tv-minimal-play" : definition.Label is "Xbox" or "PlayStation" ? "gamepad-2" : "smartphone",
            "Devices",
            OrderDeviceProfiles(definition.Tag, definition.Ids.Concat(Profiles
                .Where(profile => profile.Families.Contains(definition.Tag, StringComparer.Ordinal))
                .Select(profile => profile.Id)))))
    ];

    /// <summary>
    /// Orders one family's ids in three bands. First come the ids the tag's order row names, in row
    /// order. Next come the remaining ids that start with "pro-device-" or "pro-android-" or equal
    /// "pro-iphone-x", in source order. Everything else follows, in source order. For
    /// device_google_nexus, the source in Profiles order has the ids ending nexus_5, nexus_10,
    /// pixel_2_xl and pixel_2. The row names pixel_2, nexus_10 and nexus_5, so those come first in
    /// that order, followed by pixel_2_xl, which the row omits. A tag with no row keeps only the
    /// two source-order bands.
    /// </summary>
    private static string[] OrderDeviceProfiles(string tag, IEnumerable<string> source)
    {
        // Removes repeats from the source and keeps each first occurrence, since an extra id from
        // a family definition could also be the Id of a tagged profile. The source is a lazy query
        // and the list is enumerated several times below, so turning it into an array avoids
        // rerunning that query each time.
        var all = source.Distinct(StringComparer.Ordinal).ToArray();
        // Holds the same ids as a set, used below to keep only those row ids this family actually
        // holds. Matching is ordinal, so case must agree.
        var allSet = all.ToHashSet(StringComparer.Ordinal);
        // The pipe is part of the prefix so that a tag cannot match a row whose tag merely begins
        // with it. For example, a lookup for "device_sony" must not pick the
        // "device_sony_playstation" row, and with the pipe it cannot.
        var prefix = $"{tag}|";
        // Splitting on the newline and trimming each entry drops the indentation and any leftover
        // carriage return, and blank lines are discarded. The first row that starts with the
        // prefix wins, so if a tag appeared twice in the table only its earlier row would be used.
        // The whole table is split again for each family, so 26 times during initialization.
        var orderRow = ReferenceDeviceOrderRows
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(value => value.StartsWith(prefix, StringComparison.Ordinal));
        // With no matching row, the known order is empty and the result falls back to the two
        // source-order bands. The range skips the tag and pipe so that only ids remain, and
        // RemoveEmptyEntries ignores doubled or trailing spaces.
        var knownOrder = orderRow is null
            ? []
            : orderRow[prefix.Length..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Known-order ids pass only if the family holds them, so a row may name ids that never
        // show up. Every known-order id appears again in the second band, and the final Distinct
        // drops those repeats, so each id keeps its first position. For device_tablet_pc, the
        // row's nine ids come first. They are followed by the tablet-tagged profiles the row
        // omits, in Profiles order: Galaxy Tab 2 (8'', 10.1''), Tab S3, Tab S6 / S5e / S4 and Tab
        // A 10.5.
        return knownOrder
            .Where(allSet.Contains)
            .Concat(all.Where(id => id.StartsWith("pro-device-", StringComparison.Ordinal) ||
                                    id == "pro-iphone-x" ||
                                    id.StartsWith("pro-android-", StringComparison.Ordinal)))
            .Concat(all.Where(id => !(id.StartsWith("pro-device-", StringComparison.Ordinal) ||
                                      id == "pro-iphone-x" ||
                                      id.StartsWith("pro-android-", StringComparison.Ordinal))))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Resolution and FrameRate are display text for the preset description and may read "Same as
    /// source". Width and Height are the numbers EncodingDefaultsFor copies, and they are set even
    /// in such entries, so iPhone 8 carries 1920x1080. Video is null for audio-only entries.
    /// Profile, SampleRate and Channels pass straight into the encoding defaults, LimitSize chooses
    /// "SmartFit" over "Original", and AutoVideo and AutoAudio become the automatic bitrate flags.
    /// Families holds tags that must equal a tag in CreateFamilies exactly. The record is private,
    /// so callers see only the presets, families and options built from it.
    /// </summary>
    private sealed record DeviceProfile(
        string Id,
        string Name,
        string Extension,
        string? Video,
        string Audio,
        string Resolution,
        string FrameRate,
        int VideoBitrate,
        int AudioBitrate,
        string Profile,
        int SampleRate,
        int Channels,
        int Width,
        int Height,
        bool LimitSize,
        bool AutoVideo,
        bool AutoAudio,
        string[] Families);
}
