/*
 * Picks a bundled icon path for a conversion preset or a profile family by building candidate file
 * names and checking them against a fixed, case-sensitive catalogue of asset paths. ForPreset runs
 * an ordered chain of early-return rules over the preset's id, category, name, extension, encoder
 * and resolution. ForFamily maps a family label, badge and category onto a group icon. Both end in
 * the private Find helper, so any non-null result is a member of KnownResources and a missing
 * asset comes back as null rather than a path to a file that does not exist. SelectedVariant then
 * turns such a normal-state path into its pressed-state partner when one is listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FreeVideoConverter.Models;

/// <summary>Maps converter presets and profile families onto bundled icon assets.</summary>
public static class ReferenceFormatResources
{
    /// <summary>
    /// Catalogue of every asset path the lookups may return, relative to the asset root, with
    /// "Groups/" holding family icons and "Presets/" holding per-preset icons. The ordinal comparer
    /// makes membership exact and case-sensitive, so candidate names must be built in lowercase
    /// with the same underscores. Most icons come as a "_normal.png"/"_pressed.png" pair, but some
    /// exist only as a bare ".png", and a few stems have both forms. Adding an icon here is what
    /// makes it reachable; a file that is on disk but not listed is never returned.
    /// </summary>
    private static readonly HashSet<string> KnownResources = new(StringComparer.Ordinal)
    {
        "Groups/device_amazon_kindle_normal.png",
        "Groups/device_amazon_kindle_pressed.png",
        "Groups/device_android_normal.png",
        "Groups/device_android_pressed.png",
        "Groups/device_apple_normal.png",
        "Groups/device_apple_pressed.png",
        "Groups/device_archos_normal.png",
        "Groups/device_archos_pressed.png",
        "Groups/device_bbk_normal.png",
        "Groups/device_bbk_pressed.png",
        "Groups/device_blackberry_normal.png",
        "Groups/device_blackberry_pressed.png",
        "Groups/device_cowon_normal.png",
        "Groups/device_cowon_pressed.png",
        "Groups/device_default.png",
        "Groups/device_explay_normal.png",
        "Groups/device_explay_pressed.png",
        "Groups/device_google_nexus_normal.png",
        "Groups/device_google_nexus_pressed.png",
        "Groups/device_htc_normal.png",
        "Groups/device_htc_pressed.png",
        "Groups/device_huawei_normal.png",
        "Groups/device_huawei_pressed.png",
        "Groups/device_iriver_normal.png",
        "Groups/device_iriver_pressed.png",
        "Groups/device_lenovo_normal.png",
        "Groups/device_lenovo_pressed.png",
        "Groups/device_lg_normal.png",
        "Groups/device_lg_pressed.png",
        "Groups/device_mobile_phone_normal.png",
        "Groups/device_mobile_phone_pressed.png",
        "Groups/device_motorola_normal.png",
        "Groups/device_motorola_pressed.png",
        "Groups/device_nokia_normal.png",
        "Groups/device_nokia_pressed.png",
        "Groups/device_samsung_normal.png",
        "Groups/device_samsung_pressed.png",
        "Groups/device_sandisk_sansa_normal.png",
        "Groups/device_sandisk_sansa_pressed.png",
        "Groups/device_sony_normal.png",
        "Groups/device_sony_playstation_normal.png",
        "Groups/device_sony_playstation_pressed.png",
        "Groups/device_sony_pressed.png",
        "Groups/device_tablet_pc_normal.png",
        "Groups/device_tablet_pc_pressed.png",
        "Groups/device_tvs_normal.png",
        "Groups/device_tvs_pressed.png",
        "Groups/device_windows_phone_normal.png",
        "Groups/device_windows_phone_pressed.png",
        "Groups/device_xbox_normal.png",
        "Groups/device_xbox_pressed.png",
        "Groups/device_xiaomi_normal.png",
        "Groups/device_xiaomi_pressed.png",
        "Groups/format_3gpp__gsm__normal.png",
        "Groups/format_3gpp__gsm__pressed.png",
        "Groups/format_4k_video_normal.png",
        "Groups/format_4k_video_pressed.png",
        "Groups/format_aac_normal.png",
        "Groups/format_aac_pressed.png",
        "Groups/format_ac3_normal.png",
        "Groups/format_ac3_pressed.png",
        "Groups/format_aiff_normal.png",
        "Groups/format_aiff_pressed.png",
        "Groups/format_au_normal.png",
        "Groups/format_au_pressed.png",
        "Groups/format_audio_apple_normal.png",
        "Groups/format_audio_apple_pressed.png",
        "Groups/format_avi_normal.png",
        "Groups/format_avi_pressed.png",
        "Groups/format_bmp_normal.png",
        "Groups/format_bmp_pressed.png",
        "Groups/format_default.png",
        "Groups/format_dvd_video_normal.png",
        "Groups/format_dvd_video_pressed.png",
        "Groups/format_f4a_normal.png",
        "Groups/format_f4a_pressed.png",
        "Groups/format_flac_normal.png",
        "Groups/format_flac_pressed.png",
        "Groups/format_flv__flash_video__normal.png",
        "Groups/format_flv__flash_video__pressed.png",
        "Groups/format_general_audio_normal.png",
        "Groups/format_general_audio_pressed.png",
        "Groups/format_general_video_normal.png",
        "Groups/format_general_video_pressed.png",
        "Groups/format_gif_normal.png",
        "Groups/format_gif_pressed.png",
        "Groups/format_hd_video_normal.png",
        "Groups/format_hd_video_pressed.png",
        "Groups/format_hevc_normal.png",
        "Groups/format_hevc_pressed.png",
        "Groups/format_html5_video_normal.png",
        "Groups/format_html5_video_pressed.png",
        "Groups/format_image_social_normal.png",
        "Groups/format_image_social_pressed.png",
        "Groups/format_jpg_normal.png",
        "Groups/format_jpg_pressed.png",
        "Groups/format_m2ts_normal.png",
        "Groups/format_m2ts_pressed.png",
        "Groups/format_m4v_normal.png",
        "Groups/format_m4v_pressed.png",
        "Groups/format_mka_normal.png",
        "Groups/format_mka_pressed.png",
        "Groups/format_mkv_normal.png",
        "Groups/format_mkv_pressed.png",
        "Groups/format_mov_normal.png",
        "Groups/format_mov_pressed.png",
        "Groups/format_mp3_normal.png",
        "Groups/format_mp3_pressed.png",
        "Groups/format_mp4_normal.png",
        "Groups/format_mp4_pressed.png",
        "Groups/format_mpg_normal.png",
        "Groups/format_mpg_pressed.png",
        "Groups/format_mxf_normal.png",
        "Groups/format_mxf_pressed.png",
        "Groups/format_ogg_normal.png",
        "Groups/format_ogg_pressed.png",
        "Groups/format_ogv_normal.png",
        "Groups/format_ogv_pressed.png",
        "Groups/format_online_video_normal.png",
        "Groups/format_online_video_pressed.png",
        "Groups/format_png_normal.png",
        "Groups/format_png_pressed.png",
        "Groups/format_swf_normal.png",
        "Groups/format_swf_pressed.png",
        "Groups/format_tiff_normal.png",
        "Groups/format_tiff_pressed.png",
        "Groups/format_upscale_normal.png",
        "Groups/format_upscale_pressed.png",
        "Groups/format_wav_normal.png",
        "Groups/format_wav_pressed.png",
        "Groups/format_web_compatible_video_normal.png",
        "Groups/format_web_compatible_video_pressed.png",
        "Groups/format_webm_vp8_normal.png",
        "Groups/format_webm_vp8_pressed.png",
        "Groups/format_wma_normal.png",
        "Groups/format_wma_pressed.png",
        "Groups/format_wmv_normal.png",
        "Groups/format_wmv_pressed.png",
        "Presets/3g2_normal.png",
        "Presets/3g2_pressed.png",
        "Presets/3gp_normal.png",
        "Presets/3gp_pressed.png",
        "Presets/4k_normal.png",
        "Presets/4k_pressed.png",
        "Presets/4k_webm_normal.png",
        "Presets/4k_webm_pressed.png",
        "Presets/aac_normal.png",
        "Presets/aac_pressed.png",
        "Presets/ac3_normal.png",
        "Presets/ac3_pressed.png",
        "Presets/aiff_normal.png",
        "Presets/aiff_pressed.png",
        "Presets/android___1280x720_normal.png",
        "Presets/android___1280x720_pressed.png",
        "Presets/android___1280x800_normal.png",
        "Presets/android___1280x800_pressed.png",
        "Presets/android___1920x1080_normal.png",
        "Presets/android___1920x1080_pressed.png",
        "Presets/android___2560x1440_normal.png",
        "Presets/android___2560x1440_pressed.png",
        "Presets/android___3840x2160_normal.png",
        "Presets/android___3840x2160_pressed.png",
        "Presets/android_normal.png",
        "Presets/android_pressed.png",
        "Presets/apple___audio_only.png",
        "Presets/apple___audio_only_normal.png",
        "Presets/apple___audio_only_pressed.png",
        "Presets/apple_tv.png",
        "Presets/apple_tv_1_2_gen_normal.png",
        "Presets/apple_tv_1_2_gen_pressed.png",
        "Presets/apple_tv_3_4_gen_normal.png",
        "Presets/apple_tv_3_4_gen_pressed.png",
        "Presets/apple_tv_4k_normal.png",
        "Presets/apple_tv_4k_pressed.png",
        "Presets/archos_404_405_normal.png",
        "Presets/archos_404_405_pressed.png",
        "Presets/archos_504_604.png",
        "Presets/archos_605_705_archos_tv_.png",
        "Presets/archos_7.png",
        "Presets/archos_av500_700_normal.png",
        "Presets/archos_av500_700_pressed.png",
        "Presets/asf_normal.png",
        "Presets/asf_pressed.png",
        "Presets/asus_zenfone_5_5z_normal.png",
        "Presets/asus_zenfone_5_5z_pressed.png",
        "Presets/asus_zenfone_6_normal.png",
        "Presets/asus_zenfone_6_pressed.png",
        "Presets/au_normal.png",
        "Presets/au_pressed.png",
        "Presets/avi_h_264___vbr_good_normal.png",
        "Presets/avi_h_264___vbr_pressed.png",
        "Presets/avi_normal.png",
        "Presets/avi_pressed.png",
        "Presets/bbk_media_player_normal.png",
        "Presets/bbk_media_player_pressed.png",
        "Presets/blackberry_bold_9650__9780.png",
        "Presets/blackberry_bold_9900_9930.png",
        "Presets/blackberry_playbook.png",
        "Presets/bmp_normal.png",
        "Presets/bmp_pressed.png",
        "Presets/cowon___audio_only_normal.png",
        "Presets/cowon___audio_only_pressed.png",
        "Presets/cowon_a3.png",
        "Presets/cowon_q5___n3___p5.png",
        "Presets/dvd_ntsc_normal.png",
        "Presets/dvd_ntsc_pressed.png",
        "Presets/dvd_pal_normal.png",
        "Presets/dvd_pal_pressed.png",
        "Presets/explay___480x272_normal.png",
        "Presets/explay___480x272_pressed.png",
        "Presets/explay_hd_quad.png",
        "Presets/explay_navigator__vision.png",
        "Presets/explay_surf__polo.png",
        "Presets/f4a_normal.png",
        "Presets/f4a_pressed.png",
        "Presets/facebook_normal.png",
        "Presets/facebook_pressed.png",
        "Presets/flac_normal.png",
        "Presets/flac_pressed.png",
        "Presets/flv_normal.png",
        "Presets/flv_pressed.png",
        "Presets/google_nexus_10.png",
        "Presets/google_nexus_4.png",
        "Presets/google_nexus_5.png",
        "Presets/google_nexus_6.png",
        "Presets/google_nexus_7.png",
        "Presets/google_pixel_2.png",
        "Presets/google_pixel_2_xl.png",
        "Presets/honor_10_view_normal.png",
        "Presets/honor_10_view_pressed.png",
        "Presets/htc_desire.png",
        "Presets/htc_desire_816.png",
        "Presets/htc_evo_3d.png",
        "Presets/htc_flyer.png",
        "Presets/htc_one.png",
        "Presets/htc_one_desire_310.png",
        "Presets/htc_one_m8.png",
        "Presets/htc_one_m9.png",
        "Presets/htc_one_mini.png",
        "Presets/htc_one_mini_2.png",
        "Presets/htc_one_x.png",
        "Presets/htc_sensation.png",
        "Presets/huawei_honor_20_20_pro_8x_10_normal.png",
        "Presets/huawei_honor_20_20_pro_8x_10_pressed.png",
        "Presets/huawei_honor_5x.png",
        "Presets/huawei_honor_7_8.png",
        "Presets/huawei_honor_p30_p30pro_normal.png",
        "Presets/huawei_honor_p30_p30pro_pressed.png",
        "Presets/huawei_mate_20_20x_normal.png",
        "Presets/huawei_mate_20_20x_pressed.png",
        "Presets/huawei_mate_20_pro_normal.png",
        "Presets/huawei_mate_20_pro_pressed.png",
        "Presets/huawei_mate_8.png",
        "Presets/huawei_mediapad_m5_lite_normal.png",
        "Presets/huawei_mediapad_m5_lite_pressed.png",
        "Presets/huawei_mediapad_m5_normal.png",
        "Presets/huawei_mediapad_m5_pressed.png",
        "Presets/huawei_mediapad_series.png",
        "Presets/huawei_normal.png",
        "Presets/huawei_p20_pro.png",
        "Presets/huawei_pressed.png",
        "Presets/huawei_y5_y6_normal.png",
        "Presets/huawei_y5_y6_pressed.png",
        "Presets/instagram_normal.png",
        "Presets/instagram_pressed.png",
        "Presets/ipad_3__ipad_4_normal.png",
        "Presets/ipad_3__ipad_4_pressed.png",
        "Presets/ipad_9_7_normal.png",
        "Presets/ipad_9_7_pressed.png",
        "Presets/ipad__ipad_2_normal.png",
        "Presets/ipad__ipad_2_pressed.png",
        "Presets/ipad_air_2_normal.png",
        "Presets/ipad_air_2_pressed.png",
        "Presets/ipad_air_normal.png",
        "Presets/ipad_air_pressed.png",
        "Presets/ipad_mini_4_normal.png",
        "Presets/ipad_mini_4_pressed.png",
        "Presets/ipad_mini_normal.png",
        "Presets/ipad_mini_pressed.png",
        "Presets/ipad_mini_retina_normal.png",
        "Presets/ipad_mini_retina_pressed.png",
        "Presets/ipad_pro.png",
        "Presets/ipad_pro_normal.png",
        "Presets/ipad_pro_pressed.png",
        "Presets/iphone_1_3gs_normal.png",
        "Presets/iphone_1_3gs_pressed.png",
        "Presets/iphone_4_normal.png",
        "Presets/iphone_4_pressed.png",
        "Presets/iphone_5_normal.png",
        "Presets/iphone_5_pressed.png",
        "Presets/iphone_5c_normal.png",
        "Presets/iphone_5c_pressed.png",
        "Presets/iphone_5s_normal.png",
        "Presets/iphone_5s_pressed.png",
        "Presets/iphone_6_normal.png",
        "Presets/iphone_6_plus_normal.png",
        "Presets/iphone_6_plus_pressed.png",
        "Presets/iphone_6_pressed.png",
        "Presets/iphone_6s_normal.png",
        "Presets/iphone_6s_plus_normal.png",
        "Presets/iphone_6s_plus_pressed.png",
        "Presets/iphone_6s_pressed.png",
        "Presets/iphone_7_normal.png",
        "Presets/iphone_7_plus_normal.png",
        "Presets/iphone_7_plus_pressed.png",
        "Presets/iphone_7_pressed.png",
        "Presets/iphone_8_normal.png",
        "Presets/iphone_8_plus_normal.png",
        "Presets/iphone_8_plus_pressed.png",
        "Presets/iphone_8_pressed.png",
        "Presets/iphone_se_normal.png",
        "Presets/iphone_se_pressed.png",
        "Presets/iphone_x_normal.png",
        "Presets/iphone_x_pressed.png",
        "Presets/iphone_xl_normal.png",
        "Presets/iphone_xl_pressed.png",
        "Presets/iphone_xl_pro_max_normal.png",
        "Presets/iphone_xl_pro_max_pressed.png",
        "Presets/iphone_xl_pro_normal.png",
        "Presets/iphone_xl_pro_pressed.png",
        "Presets/iphone_xr_normal.png",
        "Presets/iphone_xr_pressed.png",
        "Presets/iphone_xs_max_normal.png",
        "Presets/iphone_xs_max_pressed.png",
        "Presets/iphone_xs_normal.png",
        "Presets/iphone_xs_pressed.png",
        "Presets/ipod.png",
        "Presets/ipod_classic_normal.png",
        "Presets/ipod_classic_pressed.png",
        "Presets/ipod_nano_5g_normal.png",
        "Presets/ipod_nano_5g_pressed.png",
        "Presets/ipod_nano_7g_normal.png",
        "Presets/ipod_nano_7g_pressed.png",
        "Presets/ipod_touch_1_3g_normal.png",
        "Presets/ipod_touch_1_3g_pressed.png",
        "Presets/ipod_touch_4g_normal.png",
        "Presets/ipod_touch_4g_pressed.png",
        "Presets/ipod_touch_5g_normal.png",
        "Presets/ipod_touch_5g_pressed.png",
        "Presets/iriver___audio_only_normal.png",
        "Presets/iriver___audio_only_pressed.png",
        "Presets/iriver_e100_lplayer.png",
        "Presets/iriver_e150.png",
        "Presets/jpg_image_normal.png",
        "Presets/jpg_image_pressed.png",
        "Presets/kindle.png",
        "Presets/kindle___audio_only_normal.png",
        "Presets/kindle___audio_only_pressed.png",
        "Presets/large_avatar_normal.png",
        "Presets/large_avatar_pressed.png",
        "Presets/large_gif_normal.png",
        "Presets/large_gif_pressed.png",
        "Presets/lenovo_a.png",
        "Presets/lenovo_a_tab.png",
        "Presets/lenovo_miix.png",
        "Presets/lenovo_p.png",
        "Presets/lenovo_yoga.png",
        "Presets/lg_4ktv_.png",
        "Presets/lg_bliss_ux700.png",
        "Presets/lg_g_3.png",
        "Presets/lg_g_4.png",
        "Presets/lg_g_5.png",
        "Presets/lg_g_6.png",
        "Presets/lg_g_7.png",
        "Presets/lg_g_pad.png",
        "Presets/lg_hdtv_1080.png",
        "Presets/lg_optimus.png",
        "Presets/lg_optimus_4x_hd.png",
        "Presets/lg_optimus_g2.png",
        "Presets/lg_prime.png",
        "Presets/ljournal_image_jpg_normal.png",
        "Presets/ljournal_image_jpg_pressed.png",
        "Presets/m2ts_normal.png",
        "Presets/m2ts_pressed.png",
        "Presets/m4a_normal.png",
        "Presets/m4a_pressed.png",
        "Presets/m4b_normal.png",
        "Presets/m4b_pressed.png",
        "Presets/m4r_normal.png",
        "Presets/m4r_pressed.png",
        "Presets/m4r_ringtone_normal.png",
        "Presets/m4r_ringtone_pressed.png",
        "Presets/m4v_normal.png",
        "Presets/m4v_pressed.png",
        "Presets/medium_avatar_normal.png",
        "Presets/medium_avatar_pressed.png",
        "Presets/medium_gif_normal.png",
        "Presets/medium_gif_pressed.png",
        "Presets/meizu_note_9_normal.png",
        "Presets/meizu_note_9_pressed.png",
        "Presets/mka_normal.png",
        "Presets/mka_pressed.png",
        "Presets/mkv_h_265_normal.png",
        "Presets/mkv_h_265_pressed.png",
        "Presets/mkv_normal.png",
        "Presets/mkv_pressed.png",
        "Presets/mobile_phone.png",
        "Presets/mobile_phone_normal.png",
        "Presets/mobile_phone_pressed.png",
        "Presets/motorola_atrix.png",
        "Presets/motorola_moto_g.png",
        "Presets/motorola_xoom.png",
        "Presets/mov___vbr_good_normal.png",
        "Presets/mov___vbr_good_pressed.png",
        "Presets/mov_for_final_cut_pro_normal.png",
        "Presets/mov_for_final_cut_pro_pressed.png",
        "Presets/mov_normal.png",
        "Presets/mov_pressed.png",
        "Presets/mp3_normal.png",
        "Presets/mp3_pressed.png",
        "Presets/mp4_for_imovie_normal.png",
        "Presets/mp4_for_imovie_pressed.png",
        "Presets/mp4_h_264___4k_normal.png",
        "Presets/mp4_h_264___4k_pressed.png",
        "Presets/mp4_h_264___hd_1440p_normal.png",
        "Presets/mp4_h_264___hd_1440p_pressed.png",
        "Presets/mp4_h_264___hd_normal.png",
        "Presets/mp4_h_264___hd_pressed.png",
        "Presets/mp4_h_264___vbr_good_normal.png",
        "Presets/mp4_h_264___vbr_good_pressed.png",
        "Presets/mp4_h_265___hd_normal.png",
        "Presets/mp4_h_265___hd_pressed.png",
        "Presets/mp4_h_265_normal.png",
        "Presets/mp4_h_265_pressed.png",
        "Presets/mp4_normal.png",
        "Presets/mp4_pressed.png",
        "Presets/mpeg_2_normal.png",
        "Presets/mpeg_2_pressed.png",
        "Presets/mpeg_normal.png",
        "Presets/mpeg_pressed.png",
        "Presets/mxf_normal.png",
        "Presets/mxf_pressed.png",
        "Presets/nokia___176x144_normal.png",
        "Presets/nokia___176x144_pressed.png",
        "Presets/nokia___320x240_normal.png",
        "Presets/nokia___320x240_pressed.png",
        "Presets/nokia___640x480_normal.png",
        "Presets/nokia___640x480_pressed.png",
        "Presets/nokia_lumia_1520.png",
        "Presets/nokia_lumia_920.png",
        "Presets/nokia_lumia_930.png",
        "Presets/nokia_n86__n85__n82__n81_normal.png",
        "Presets/nokia_n86__n85__n82__n81_pressed.png",
        "Presets/nokia_n97.png",
        "Presets/nokia_x6__x7_normal.png",
        "Presets/nokia_x6__x7_pressed.png",
        "Presets/nokia_xpressmusic_5320__5220_normal.png",
        "Presets/nokia_xpressmusic_5320__5220_pressed.png",
        "Presets/nokia_xpressmusic_5800__5530_normal.png",
        "Presets/nokia_xpressmusic_5800__5530_pressed.png",
        "Presets/ogg_normal.png",
        "Presets/ogg_pressed.png",
        "Presets/ogv_normal.png",
        "Presets/ogv_pressed.png",
        "Presets/panasonic_4ktv_.png",
        "Presets/panasonic_hdtv_1080.png",
        "Presets/philips_4ktv_.png",
        "Presets/philips_hdtv_1080.png",
        "Presets/playstation_vita_normal.png",
        "Presets/playstation_vita_pressed.png",
        "Presets/png_normal.png",
        "Presets/png_pressed.png",
        "Presets/ps3_dvd_quality__ntsc__normal.png",
        "Presets/ps3_dvd_quality__ntsc__pressed.png",
        "Presets/ps3_dvd_quality__pal__normal.png",
        "Presets/ps3_dvd_quality__pal__pressed.png",
        "Presets/ps3_h_264_hd_video_normal.png",
        "Presets/ps3_h_264_hd_video_pressed.png",
        "Presets/ps3_h_264_video_normal.png",
        "Presets/ps3_h_264_video_pressed.png",
        "Presets/ps4_h_264_video_normal.png",
        "Presets/ps4_h_264_video_pressed.png",
        "Presets/psp_video_for_tv_normal.png",
        "Presets/psp_video_for_tv_pressed.png",
        "Presets/psp_video_normal.png",
        "Presets/psp_video_pressed.png",
        "Presets/samsung_4ktv_.png",
        "Presets/samsung_4ktv_normal.png",
        "Presets/samsung_4ktv_pressed.png",
        "Presets/samsung_charge_normal.png",
        "Presets/samsung_charge_pressed.png",
        "Presets/samsung_galaxy_a10_normal.png",
        "Presets/samsung_galaxy_a10_pressed.png",
        "Presets/samsung_galaxy_a6_a7_a8_a9_normal.png",
        "Presets/samsung_galaxy_a6_a7_a8_a9_pressed.png",
        "Presets/samsung_galaxy_grand_prime.png",
        "Presets/samsung_galaxy_grand_prime_normal.png",
        "Presets/samsung_galaxy_grand_prime_pressed.png",
        "Presets/samsung_galaxy_j2_core_normal.png",
        "Presets/samsung_galaxy_j2_core_pressed.png",
        "Presets/samsung_galaxy_normal.png",
        "Presets/samsung_galaxy_note.png",
        "Presets/samsung_galaxy_note_10_plus_normal.png",
        "Presets/samsung_galaxy_note_10_plus_pressed.png",
        "Presets/samsung_galaxy_note_2014__.png",
        "Presets/samsung_galaxy_note_2014_normal.png",
        "Presets/samsung_galaxy_note_2014_pressed.png",
        "Presets/samsung_galaxy_note_20_normal.png",
        "Presets/samsung_galaxy_note_20_pressed.png",
        "Presets/samsung_galaxy_note_3.png",
        "Presets/samsung_galaxy_note_3_normal.png",
        "Presets/samsung_galaxy_note_3_pressed.png",
        "Presets/samsung_galaxy_note_4_5_edge.png",
        "Presets/samsung_galaxy_note_normal.png",
        "Presets/samsung_galaxy_note_pressed.png",
        "Presets/samsung_galaxy_pressed.png",
        "Presets/samsung_galaxy_s10e_normal.png",
        "Presets/samsung_galaxy_s10e_pressed.png",
        "Presets/samsung_galaxy_s4.png",
        "Presets/samsung_galaxy_s4_normal.png",
        "Presets/samsung_galaxy_s4_pressed.png",
        "Presets/samsung_galaxy_s5.png",
        "Presets/samsung_galaxy_s5_normal.png",
        "Presets/samsung_galaxy_s5_pressed.png",
        "Presets/samsung_galaxy_s6_s6_edge_s6_edge_plus.png",
        "Presets/samsung_galaxy_s6_s6_edge_s6_edge_plus_normal.png",
        "Presets/samsung_galaxy_s6_s6_edge_s6_edge_plus_pressed.png",
        "Presets/samsung_galaxy_s7_s7_edge.png",
        "Presets/samsung_galaxy_s7_s7_edge_normal.png",
        "Presets/samsung_galaxy_s7_s7_edge_pressed.png",
        "Presets/samsung_galaxy_s8_s8_plus.png",
        "Presets/samsung_galaxy_s8_s8_plus_normal.png",
        "Presets/samsung_galaxy_s8_s8_plus_pressed.png",
        "Presets/samsung_galaxy_s9_s9_note8_note9.png",
        "Presets/samsung_galaxy_s9_s9_note8_note9_normal.png",
        "Presets/samsung_galaxy_s9_s9_note8_note9_pressed.png",
        "Presets/samsung_galaxy_s_ii.png",
        "Presets/samsung_galaxy_s_ii_normal.png",
        "Presets/samsung_galaxy_s_ii_pressed.png",
        "Presets/samsung_galaxy_s_iii.png",
        "Presets/samsung_galaxy_s_iii_normal.png",
        "Presets/samsung_galaxy_s_iii_pressed.png",
        "Presets/samsung_galaxy_tab_2_7_0__.png",
        "Presets/samsung_galaxy_tab_2_7_normal.png",
        "Presets/samsung_galaxy_tab_2_7_pressed.png",
        "Presets/samsung_galaxy_tab_2_8_10_1__.png",
        "Presets/samsung_galaxy_tab_2_8_10_1_normal.png",
        "Presets/samsung_galaxy_tab_2_8_10_1_pressed.png",
        "Presets/samsung_galaxy_tab_3_7_0__.png",
        "Presets/samsung_galaxy_tab_3_7_normal.png",
        "Presets/samsung_galaxy_tab_3_7_pressed.png",
        "Presets/samsung_galaxy_tab_3_8_10_1__.png",
        "Presets/samsung_galaxy_tab_3_8_10_1_normal.png",
        "Presets/samsung_galaxy_tab_3_8_10_1_pressed.png",
        "Presets/samsung_galaxy_tab_4__.png",
        "Presets/samsung_galaxy_tab_4_normal.png",
        "Presets/samsung_galaxy_tab_4_pressed.png",
        "Presets/samsung_galaxy_tab_a10_5_normal.png",
        "Presets/samsung_galaxy_tab_a10_5_pressed.png",
        "Presets/samsung_galaxy_tab_pro__.png",
        "Presets/samsung_galaxy_tab_pro_normal.png",
        "Presets/samsung_galaxy_tab_pro_pressed.png",
        "Presets/samsung_galaxy_tab_s3_normal.png",
        "Presets/samsung_galaxy_tab_s3_pressed.png",
        "Presets/samsung_galaxy_tab_s6_s5e_s4_normal.png",
        "Presets/samsung_galaxy_tab_s6_s5e_s4_pressed.png",
        "Presets/samsung_galaxy_tab_s__.png",
        "Presets/samsung_galaxy_tab_s_normal.png",
        "Presets/samsung_galaxy_tab_s_pressed.png",
        "Presets/samsung_hdtv_1080.png",
        "Presets/samsung_hdtv_1080_normal.png",
        "Presets/samsung_hdtv_1080_pressed.png",
        "Presets/samsung_jet_s8000.png",
        "Presets/samsung_jet_s8000_normal.png",
        "Presets/samsung_jet_s8000_pressed.png",
        "Presets/samsung_star_s5230.png",
        "Presets/samsung_star_s5230_normal.png",
        "Presets/samsung_star_s5230_pressed.png",
        "Presets/sandisk_sansa___audio_only_normal.png",
        "Presets/sandisk_sansa___audio_only_pressed.png",
        "Presets/sandisk_sansa_hq_normal.png",
        "Presets/sandisk_sansa_hq_pressed.png",
        "Presets/sandisk_sansa_normal.png",
        "Presets/sandisk_sansa_pressed.png",
        "Presets/sharp_4ktv_.png",
        "Presets/sharp_hd_1080.png",
        "Presets/small_avatar_normal.png",
        "Presets/small_avatar_pressed.png",
        "Presets/small_gif_normal.png",
        "Presets/small_gif_pressed.png",
        "Presets/sony_4ktv_.png",
        "Presets/sony_hdtv_1080.png",
        "Presets/sony_xperia_s.png",
        "Presets/sony_xperia_tablet_z.png",
        "Presets/sony_xperia_xa2_xz2.png",
        "Presets/sony_xperia_z2.png",
        "Presets/sony_xperia_z2_tab.png",
        "Presets/sony_xperia_z3_z4.png",
        "Presets/sony_xperia_z3_z4_compact.png",
        "Presets/sony_xperia_z5.png",
        "Presets/sony_xperia_z5_compact.png",
        "Presets/sony_xperia_z__zl__z1.png",
        "Presets/svcd_ntsc_normal.png",
        "Presets/svcd_ntsc_pressed.png",
        "Presets/svcd_pal_normal.png",
        "Presets/svcd_pal_pressed.png",
        "Presets/swf_normal.png",
        "Presets/swf_pressed.png",
        "Presets/tiff_normal.png",
        "Presets/tiff_pressed.png",
        "Presets/tumblr_jpg_normal.png",
        "Presets/tumblr_jpg_pressed.png",
        "Presets/vcd_ntsc_normal.png",
        "Presets/vcd_ntsc_pressed.png",
        "Presets/vcd_pal_normal.png",
        "Presets/vcd_pal_pressed.png",
        "Presets/video_for_powerpoint_normal.png",
        "Presets/video_for_powerpoint_pressed.png",
        "Presets/vimeo_normal.png",
        "Presets/vimeo_pressed.png",
        "Presets/vkontakte__vk_com__normal.png",
        "Presets/vkontakte__vk_com__pressed.png",
        "Presets/wav_normal.png",
        "Presets/wav_pressed.png",
        "Presets/webm_normal.png",
        "Presets/webm_pressed.png",
        "Presets/windows_phone_8.png",
        "Presets/wma_normal.png",
        "Presets/wma_pressed.png",
        "Presets/wmv_normal.png",
        "Presets/wmv_pressed.png",
        "Presets/xbox360.png",
        "Presets/xboxone___h264_normal.png",
        "Presets/xboxone___h264_pressed.png",
        "Presets/xiaomi_mi_6_normal.png",
        "Presets/xiaomi_mi_6_pressed.png",
        "Presets/xiaomi_mi_8_normal.png",
        "Presets/xiaomi_mi_8_pressed.png",
        "Presets/xiaomi_mi_9t_9t_pro_normal.png",
        "Presets/xiaomi_mi_9t_9t_pro_pressed.png",
        "Presets/xiaomi_mi_pad_series.png",
        "Presets/xiaomi_mi_series.png",
        "Presets/xiaomi_normal.png",
        "Presets/xiaomi_pressed.png",
        "Presets/xiaomi_redmi_note_7_normal.png",
        "Presets/xiaomi_redmi_note_7_pressed.png",
        "Presets/xiaomi_redmi_note_series.png",
        "Presets/xiaomi_redmi_series.png",
        "Presets/youtube_normal.png",
        "Presets/youtube_pressed.png"
    };

    /// <summary>
    /// Returns the pressed-state path for a normal-state icon when the catalogue lists one,
    /// otherwise returns the input unchanged. It accepts both naming styles that Preset can
    /// produce, so it can be applied directly to results of ForPreset and ForFamily.
    /// </summary>
    public static string SelectedVariant(string normalPath)
    {
        // Paths ending in "_normal.png" lose that whole suffix; any other path is assumed to end
        // in a four-character ".png" and loses only that. For example, "Presets/mp4_normal.png"
        // becomes "Presets/mp4_pressed.png", and a bare "Presets/kindle.png" becomes
        // "Presets/kindle_pressed.png". A string shorter than four characters makes the range
        // slice throw, and a null argument throws as well.
        var pressedPath = (normalPath.EndsWith("_normal.png", StringComparison.Ordinal)
            ? normalPath[..^"_normal.png".Length]
            : normalPath[..^4]) + "_pressed.png";
        // The pressed candidate is returned only if it is listed. "Presets/mp4_pressed.png" is
        // listed, so it is returned, but "Presets/kindle_pressed.png" is not, so the bare
        // "Presets/kindle.png" comes back. "Groups/device_default.png" has no pressed partner and
        // is also returned as given.
        return KnownResources.Contains(pressedPath) ? pressedPath : normalPath;
    }

    /// <summary>
    /// Resolves a preset stem by trying the "_normal.png" form before the bare ".png" form, so a
    /// stem listed in both styles always yields the normal one. The stem "samsung_galaxy_s4"
    /// therefore gives "Presets/samsung_galaxy_s4_normal.png" and not
    /// "Presets/samsung_galaxy_s4.png". A stem listed in neither style gives null.
    /// </summary>
    private static string? Preset(string stem) => Find($"Presets/{stem}_normal.png", $"Presets/{stem}.png");

    /// <summary>
    /// Group icons are only looked up in their "_normal.png" form. A bare
    /// "Groups/device_default.png" or "Groups/format_default.png" therefore never comes out of this
    /// helper, even though both are listed.
    /// </summary>
    private static string? Group(string stem) => Find($"Groups/{stem}_normal.png");

    /// <summary>
    /// Returns the first candidate, in argument order, that is in the catalogue, or null when none
    /// is. Because of this, the order of arguments sets the priority between naming styles.
    /// </summary>
    private static string? Find(params string[] paths)
        => paths.FirstOrDefault(KnownResources.Contains);

    /// <summary>
    /// Each rule below returns at once, so rule order decides priority. The device id prefixes are
    /// checked first, then the category and name, then substring matches on the id, then
    /// extension-based rules with encoder and resolution refinements, and finally the bare
    /// extension. The result is a normal-state path, a bare-style path, or null when no listed icon
    /// fits.
    /// </summary>
    public static string? ForPreset(ConversionPreset preset)
    {
        // The id drives most of the matching through exact comparisons, ordinal prefix checks and
        // substring checks. Case matters in all of these, so ids have to use the lowercase
        // spellings tested below.
        var id = preset.Id;
        // Normalising the extension lets ".MP4" and "mp4" both become "mp4". This is needed
        // because the extension is later used directly as a lowercase file stem, as in
        // Preset(extension).
        var extension = preset.Extension.TrimStart('.').ToLowerInvariant();

        // Device-profile ids carry an asset stem after the prefix. This whole branch always
        // returns a listed path, because its last fallback, the generic "mobile_phone" stem,
        // exists in the catalogue.
        if (id.StartsWith("pro-device-", StringComparison.Ordinal))
        {
            // The remainder after the prefix is used as a stem as it stands. For example,
            // "pro-device-htc_one_m8" yields "htc_one_m8", which resolves through the bare
            // "Presets/htc_one_m8.png".
            var profile = id["pro-device-".Length..];
            // A direct hit on the stem wins before any alias, so profiles whose stem already
            // matches a listed file need no entry in the switch below.
            var directDevice = Preset(profile);
            if (directDevice is not null) return directDevice;

            // This single profile has no preset icon of its own, so it gets the manufacturer's
            // group icon instead of going through the alias switch and the generic phone fallback.
            if (profile == "samsung_galaxy_s20_s20_ultra")
                return Group("device_samsung");

            // Rewrites profiles that have no icon of their own to a stem that does. The exact
            // names are tested first and the prefix rules after them, in order, so the first
            // matching prefix wins. For example, "mobile_phone_qvga" becomes "mobile_phone", and
            // any profile starting with "windows_phone_8" becomes "windows_phone_8", which
            // resolves through the bare "Presets/windows_phone_8.png". Profiles that match no arm
            // stay unchanged.
            profile = profile switch
            {
                "iphone_4__4s" => "iphone_4",
                "kindle_fire___hd_8_9__" => "kindle",
                "xiaomi_mi_note_10" => "xiaomi",
                "huawei_p_smart" or "huawei_p40_p40_pro" => "huawei",
                _ when profile.StartsWith("mobile_phone_", StringComparison.Ordinal) => "mobile_phone",
                _ when profile.StartsWith("windows_phone_8", StringComparison.Ordinal) => "windows_phone_8",
                _ when profile.StartsWith("bbk_media_player", StringComparison.Ordinal) => "bbk_media_player",
                _ when profile.StartsWith("android_", StringComparison.Ordinal) => "android",
                _ when profile.StartsWith("xbox360", StringComparison.Ordinal) => "xbox360",
                _ when profile.StartsWith("xboxone", StringComparison.Ordinal) => "xboxone___h264",
                _ => profile
            };
            // If even the aliased stem is not listed, the generic phone icon is used. This keeps
            // an unknown device profile from ending with no icon.
            return Preset(profile) ?? Preset("mobile_phone");
        }

        // This exact id is tested before the broader device checks so that it always gets the
        // single model icon, whatever its category or name say.
        if (id == "pro-iphone-x") return Preset("iphone_x");
        // The default resolution is spliced into the stem with three underscores. For example,
        // "1280x800" finds "Presets/android___1280x800_normal.png". A resolution with no listed
        // file, such as "800x480" or "Same as source", falls back to the plain stem without the
        // suffix.
        if (id.StartsWith("pro-android-", StringComparison.Ordinal))
            return Preset($"android___{preset.DefaultResolution}") ?? Preset("android");
        // This rule catches device presets that the id prefixes above did not match. Every outcome
        // inside it, including the final fallback, is a listed file, so these presets always get
        // an icon.
        if (preset.Category == "Devices" || id.StartsWith("device-", StringComparison.Ordinal))
        {
            // The display name, not the id, chooses the icon here. The checks are case-insensitive
            // substring tests taken in order, so a name containing two of the tested words gets
            // the icon of the earlier check.
            var name = preset.Name;
            // Either of two brand words in the name maps to the same single model icon, not to a
            // group icon.
            if (name.Contains("Apple", StringComparison.OrdinalIgnoreCase) || name.Contains("iPhone", StringComparison.OrdinalIgnoreCase)) return Preset("iphone_x");
            if (name.Contains("PlayStation", StringComparison.OrdinalIgnoreCase)) return Group("device_sony_playstation");
            if (name.Contains("Xbox", StringComparison.OrdinalIgnoreCase)) return Preset("xboxone___h264");
            if (name.Contains("Samsung", StringComparison.OrdinalIgnoreCase)) return Group("device_samsung");
            if (name.Contains("Sony", StringComparison.OrdinalIgnoreCase)) return Group("device_sony");
            if (name.Contains("Nokia", StringComparison.OrdinalIgnoreCase)) return Group("device_nokia");
            if (name.Contains("BlackBerry", StringComparison.OrdinalIgnoreCase)) return Group("device_blackberry");
            // The TV check sits after all brand checks, so a brand television preset gets the
            // brand icon. Only names without any of the earlier words get the generic TV group
            // icon.
            if (name.Contains("TV", StringComparison.OrdinalIgnoreCase)) return Group("device_tvs");
            // A device name that matches none of the words gets the generic phone preset icon.
            return Preset("android");
        }

        // The disc standards share one rule. The part after "pro-" chooses the standard, and the
        // television system is "ntsc" if that text appears anywhere in the id, otherwise "pal".
        // For example, "pro-vcd-ntsc" gives "Presets/vcd_ntsc_normal.png", while
        // "pro-dvd-widescreen" gives "Presets/dvd_pal_normal.png". All six combinations are
        // listed.
        foreach (var standard in new[] { "dvd", "vcd", "svcd" })
            if (id.StartsWith($"pro-{standard}-", StringComparison.Ordinal))
                return Preset($"{standard}_{(id.Contains("ntsc", StringComparison.Ordinal) ? "ntsc" : "pal")}");
        // Any id containing this substring matches, even without the prefix. Because these id
        // checks come before the extension rules, such a preset gets the service icon even when
        // its container is mp4.
        if (id.StartsWith("pro-youtube-", StringComparison.Ordinal) || id.Contains("youtube", StringComparison.Ordinal)) return Preset("youtube");
        // Exact id matches like this one link single presets to icons whose stems are spelled
        // differently from the id.
        if (id == "pro-m4r-ringtone-default") return Preset("m4r_ringtone");
        // The stem keeps the double and trailing underscores used in the asset name, so it has to
        // be written exactly as listed.
        if (id == "pro-vkontakte-480") return Preset("vkontakte__vk_com_");
        // The substring checks that follow apply to the id wherever the text appears. They run
        // before the image and container rules, so these labels take precedence over the output
        // format.
        if (id.Contains("vimeo", StringComparison.Ordinal))
            return Preset("vimeo");
        if (id.Contains("powerpoint", StringComparison.Ordinal))
            return Preset("video_for_powerpoint");
        if (id.Contains("imovie", StringComparison.Ordinal))
            return Preset("mp4_for_imovie");
        if (id.Contains("final-cut", StringComparison.Ordinal))
            return Preset("mov_for_final_cut_pro");
        // The two image ids are matched exactly before the generic JPEG rule below. Otherwise they
        // would fall through to the plain JPEG icon.
        if (id == "pro-image-social-jpg")
            return Preset("ljournal_image_jpg");
        if (id == "pro-image-tumblr-jpg")
            return Preset("tumblr_jpg");
        // Both spellings of the JPEG extension share one icon, whose stem is not the extension
        // itself, so they cannot go through the bare-extension fallback.
        if (extension is "jpg" or "jpeg")
            return Preset("jpg_image");
        // GIF presets choose among six listed icons by size and kind, so this branch always
        // returns a listed path.
        if (extension == "gif")
        {
            // "small" is tested before "medium", and any id containing neither counts as large.
            // For example, "pro-gif-480" gives "large".
            var size = id.Contains("small", StringComparison.Ordinal) ? "small"
                : id.Contains("medium", StringComparison.Ordinal) ? "medium"
                : "large";
            // The kind suffix depends on "avatar" appearing in the id. For example,
            // "pro-gif-medium-avatar" resolves to "Presets/medium_avatar_normal.png", and
            // "pro-gif-small" resolves to "Presets/small_gif_normal.png".
            return Preset(size + (id.Contains("avatar", StringComparison.Ordinal) ? "_avatar" : "_gif"));
        }
        // Audio-only presets, and outputs that ProPresetCatalog.IsStillImageOutput reports as
        // still images, use the extension as the stem. For example, "flac" gives
        // "Presets/flac_normal.png". An extension with no listed file yields null.
        if (!preset.SupportsVideo || ProPresetCatalog.IsStillImageOutput(preset))
            return Preset(extension);

        // Presets using these two encoders get no icon at all. The check comes before the
        // container rules, so the container does not matter for them.
        if (preset.VideoEncoder is "libaom-av1" or "av1_nvenc")
            return null;

        // In mp4, the encoder and resolution refine the icon. HEVC encoders are checked first,
        // then exact resolution strings, then a VBR marker in the id, and last the plain container
        // icon.
        if (extension == "mp4")
        {
            // Any of the four HEVC encoder names counts as H.265. The resolution "Same as source"
            // gives "mp4_h_265", and any other value, such as "1920x1080", gives "mp4_h_265___hd".
            if (preset.VideoEncoder is "libx265" or "hevc_nvenc" or "hevc_qsv" or "hevc_amf")
                return Preset(preset.DefaultResolution == "Same as source" ? "mp4_h_265" : "mp4_h_265___hd");
            // The resolution checks compare exact strings. A value like "3840x2160 " with a
            // trailing space, or a different ordering, matches none of them and falls through to
            // the later checks.
            if (preset.DefaultResolution == "3840x2160") return Preset("mp4_h_264___4k");
            if (preset.DefaultResolution == "2560x1440") return Preset("mp4_h_264___hd_1440p");
            // 720p and 1080p share the HD icon. For example, DefaultResolution "1280x720" gives
            // "Presets/mp4_h_264___hd_normal.png".
            if (preset.DefaultResolution is "1280x720" or "1920x1080") return Preset("mp4_h_264___hd");
            // The VBR marker is only looked at when the resolution rules above did not match. So a
            // 1080p VBR preset gets the HD icon, not the VBR one.
            if (id.Contains("vbr", StringComparison.Ordinal)) return Preset("mp4_h_264___vbr_good");
            return Preset("mp4");
        }
        // The "or" alternatives belong to the "is" pattern, so this reads as mkv combined with any
        // one of the four HEVC encoders. Any other mkv preset falls through to the plain mkv icon
        // at the end.
        if (extension == "mkv" && preset.VideoEncoder is "libx265" or "hevc_nvenc" or "hevc_qsv" or "hevc_amf")
            return Preset("mkv_h_265");
        // Only the exact 4K resolution string selects the 4K WebM icon. Other WebM presets use the
        // plain container stem.
        if (extension == "webm" && preset.DefaultResolution == "3840x2160")
            return Preset("4k_webm");
        // Both MPEG extensions share the icons. Only the MPEG-1 encoder gets "mpeg", and every
        // other encoder, including none, gets "mpeg_2".
        if (extension is "mpg" or "mpeg") return Preset(preset.VideoEncoder == "mpeg1video" ? "mpeg" : "mpeg_2");
        // For avi and mov, the VBR marker alone picks the variant icon, with no resolution rule
        // before it.
        if (extension == "avi" && id.Contains("vbr", StringComparison.Ordinal)) return Preset("avi_h_264___vbr_good");
        if (extension == "mov" && id.Contains("vbr", StringComparison.Ordinal)) return Preset("mov___vbr_good");
        // The last fallback uses the extension as the stem, for example "m4v" giving
        // "Presets/m4v_normal.png". An extension with no listed file, including an empty one,
        // yields null.
        return Preset(extension);
    }

    /// <summary>
    /// Maps a family (label, badge, category) to a "Groups/" icon in its normal form, or null if
    /// the built name is not listed. The category picks one of four mapping schemes, and the badge
    /// supplies the stem whenever the label has no special case.
    /// </summary>
    public static string? ForFamily(string label, string badge, string category)
    {
        // Device families are named by label, never by badge.
        if (category == "Devices")
        {
            // Labels whose lowercase form does not equal the asset stem are mapped explicitly.
            // Every other label is only lowercased, with spaces and punctuation kept. So "Tablets"
            // becomes "tablet_pc", while an unmapped two-word label such as "Foo Bar" becomes "foo
            // bar", matches no listed file and gives null.
            var device = label switch
            {
                "Apple" => "apple",
                "Amazon Kindle" => "amazon_kindle",
                "Windows Phone" => "windows_phone",
                "PlayStation" => "sony_playstation",
                "Xbox" => "xbox",
                "Google" => "google_nexus",
                "SanDisk Sansa" => "sandisk_sansa",
                "Tablets" => "tablet_pc",
                "Mobile phones" => "mobile_phone",
                _ => label.ToLowerInvariant()
            };
            // Only the normal form is tried here, so a device family whose group icon is missing
            // gets null rather than "Groups/device_default.png".
            return Group($"device_{device}");
        }
        // The social-networking label has a dedicated icon; every other image family uses its
        // lowercased badge. For example, badge "PNG" gives "Groups/format_png_normal.png".
        if (category == "Images")
            return Group($"format_{(label == "Social Networking" ? "image_social" : badge.ToLowerInvariant())}");
        // Audio families take their icon from the label for the generic and platform-specific
        // families, and from the badge otherwise.
        if (category == "Audio")
        {
            // Two labels share the generic audio icon. For example, badge "FLAC" under any other
            // label gives "format_flac".
            var audio = label is "More audio profiles" or "General Audio" ? "general_audio"
                : label == "Audio for Apple" ? "audio_apple"
                : badge.ToLowerInvariant();
            return Group($"format_{audio}");
        }
        // Any category other than the three above, typically video, goes through this label table.
        // The audio-profiles arm here is reached only when the category is not "Audio", since that
        // case returned earlier. Unmapped labels use the lowercased badge, so "MKV" gives
        // "format_mkv".
        var format = label switch
        {
            "DVD-Compatible Video" => "dvd_video",
            "HEVC (H.265)" => "hevc",
            "4K Ultra HD" => "4k_video",
            "HD/Full HD" => "hd_video",
            "Increase Resolution" or "Upscale to HD" => "upscale",
            "Online Video" => "online_video",
            "HTML5 Video" => "html5_video",
            "3GP" or "3GP, 3G2" => "3gpp__gsm_",
            "FLV" or "FLV (Flash Video)" => "flv__flash_video_",
            "WebM" => "webm_vp8",
            "MPG" or "MPEG" => "mpg",
            "More video profiles" or "General Video" => "general_video",
            "Web-Compatible Video" => "web_compatible_video",
            "More audio profiles" => "general_audio",
            _ => badge.ToLowerInvariant()
        };
        // If the chosen stem has no listed normal-state group icon, the result is null, which lets
        // a badge-based stem with no asset end without an icon.
        return Group($"format_{format}");
    }
}
