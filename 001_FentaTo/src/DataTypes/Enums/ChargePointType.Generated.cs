using System.CodeDom.Compiler;

namespace FentaTo.DataTypes.Enums
{
    /// <summary>
    /// Enumeration of supported <see cref="ChargePointType"/>.
    /// </summary>
    [GeneratedCode("AppGenerator.GetETSConfiguration", "1.0")]
    public enum ChargePointType
    {
        Unknown = 0,

        // VENDOR: ABB E-mobility
        abbEvLunicProS_V3_10_16 = 65537,
        abbEvLunicProM_V1_11 = 65538,
        // DEVICE: abbTerra
        abbTerraAc = 65539,

        // VENDOR: Ablerex
        // DEVICE: EMH1
        ablEMH1_1W2201 = 131073,
        // DEVICE: EMH1
        ablEMH1_1W1121 = 131074,
        // DEVICE: EMH1
        ablEMH1_1W2221 = 131075,
        // DEVICE: EMH1_basic
        ablEMH1_basic_1W2208 = 131076,

        // VENDOR: EBEE
        ebeeAll_V5_12 = 196609,

        // VENDOR: Keba
        kebaKeContactP30CSeries_V3_10_16 = 262145,
        // DEVICE: keContactP30XSeries
        kebaKeContactP30XSeries_V1_11 = 262146,

        // VENDOR: Mennekes
        // DEVICE: Amtron
        mennekesAmtronXtra = 327681,
        // DEVICE: Amtron
        mennekesAmtronPremium = 327682,
        // DEVICE: Amtron
        mennekesAmtronProfessional_V_5_12 = 327683,
        // DEVICE: Amedio
        mennekesAmedioProfessional_V_5_12 = 327684,

        // DEVICE: Amtron_ChargeControl1.1
        mennekesAmtronChargeControl11 = 327685,
        // DEVICE: Amtron_ChargeControl1.1_C2
        mennekesAmtronChargeControl11C2 = 327686,
        // DEVICE: AmtronCompact
        mennekesAmtronCompact = 327687,
        // DEVICE: Amtron4You300
        mennekesAmtron4You300 = 327688,

        // VENDOR: Stöhr
        // DEVICE: BaseLine
        stoehrBaseLineRTU = 393217,
        // DEVICE: DesignLine
        stoehrDesignLineRTU = 393218,
        // DEVICE: DesignTower
        stoehrDesignTowerRTU = 393219,

        // VENDOR: Heidelberg
        // DEVICE: EnergyControl
        heidelbergEnergyControl = 458753,
        // DEVICE: ConnectHome
        heidelbergConnectHome = 458754,

        // VENDOR: Alfen
        // DEVICE: EveSingleSLine
        alfenEveSingleSLine = 524289,
        // DEVICE: EveSingleProLine
        alfenEveSingleProLine = 524290,
        // DEVICE: EveDoubleProLine
        alfenEveDoubleProLine = 524291,

        // VENDOR: EWE Go
        // DEVICE: WallboxSmartLight
        eweGoWallboxSmartLight = 589825,
        // DEVICE: WallboxSmart
        eweGoWallboxSmart = 589826,

        // VENDOR: Schneider
        // DEVICE: EvLinkWallboxG4Smart
        schneiderEvLinkWallboxG4Smart = 655361,

        // VENDOR: Schrack
        // DEVICE: ICharge CION Home
        schrackIChargeCionHome = 720897,
        // DEVICE: ICharge CION Semipublic
        schrackIChargeCionSemipublic = 720898,
        // DEVICE: ICharge CION Pro
        schrackIChargeCionPro = 720899,

        // VENDOR: goe
        // DEVICE: go-zalveLorr Gemini
        gozalveLorrGemini = 786433,
        // DEVICE: go-zalveLorr Gemini flex
        gozalveLorrGeminiFlex = 786434,
        // DEVICE: go-zalveLorr HomeFix
        gozalveLorrHomeFix = 786435,
        // DEVICE: go-zalveLorr HomePlus
        gozalveLorrHomePlus = 786436,

        // VENDOR: Walther Werke
        // DEVICE: Walther Werke smart+ evo.uno
        waltherWerkeSmartEvoUno = 917505,
        // DEVICE: Walther Werke smart+ evo.uno+ connect
        waltherWerkeSmartEvoUnoConnect = 917506,

        // VENDOR: Spelsberg
        // DEVICE: EM0219103: Wallbox Smart Pro
        spelsbergWallboxSmartPro = 983041,
    }
}
