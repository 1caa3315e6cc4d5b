-- RenmeVia base schema (MariaDB): the tables the code uses but never creates.
-- The start-up steps (DatabaseHelper.Ensure*SchemaAsync) add the remaining columns and
-- tables to these, so columns they add are left out here; columns named in their
-- AFTER / MODIFY clauses are kept. UUID keys are CHAR(36) utf8 utf8_bin, like the
-- tables created by code, so their foreign keys onto these tables work.

CREATE TABLE `local_kullanici` (
  `Local_Kullanici_UUID` char(36) NOT NULL,
  `Kullanici_Adi` varchar(100) NOT NULL,
  `Parola` varchar(255) NOT NULL DEFAULT '',
  `Kullanici_Rol` varchar(50) NOT NULL,
  `atTime` datetime NOT NULL DEFAULT current_timestamp(),
  `isDeleted` tinyint(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`Local_Kullanici_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;

CREATE TABLE `masa_mekan` (
  `Masa_Mekan_UUID` char(36) NOT NULL,
  `Masa_Mekan` varchar(100) DEFAULT NULL,
  `Sira` int(11) NOT NULL DEFAULT 0,
  `atTime` datetime NOT NULL DEFAULT current_timestamp(),
  `isDeleted` tinyint(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`Masa_Mekan_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;

CREATE TABLE `masa` (
  `Masa_UUID` char(36) NOT NULL,
  `Masa_Mekan_UUID` char(36) NOT NULL,
  `Masa_No` varchar(50) NOT NULL,
  `Masa_Kapasite` int(11) DEFAULT NULL,
  `atTime` datetime NOT NULL DEFAULT current_timestamp(),
  `isDeleted` tinyint(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`Masa_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;

CREATE TABLE `urun_kategori` (
  `Urun_Kategori_UUID` char(36) NOT NULL,
  `Urun_Kategori` varchar(100) NOT NULL,
  `atTime` datetime NOT NULL DEFAULT current_timestamp(),
  `isDeleted` tinyint(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`Urun_Kategori_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;

-- Birim_Fiyati holds the gross price (the urun_fiyat_brut_v1 start-up migration
-- converts any rows present at first start; a new database has none).
CREATE TABLE `urun` (
  `Urun_UUID` char(36) NOT NULL,
  `Urun_Kodu` varchar(50) NOT NULL DEFAULT '',
  `Urun_Adi` varchar(255) NOT NULL,
  `Urun_Kategori_UUID` char(36) NOT NULL,
  `Birim_Fiyati` decimal(20,6) NOT NULL DEFAULT 0.000000,
  `Alis_Fiyati` decimal(20,6) NOT NULL DEFAULT 0.000000,
  `Kdv_Oran` decimal(20,6) NOT NULL DEFAULT 0.000000,
  `Satis_Birimi` varchar(20) DEFAULT NULL,
  `Aciklama` varchar(500) DEFAULT NULL,
  `Aktif` tinyint(1) NOT NULL DEFAULT 1,
  `Sira` int(11) NOT NULL DEFAULT 0,
  `Yazdirilmasin` tinyint(1) NOT NULL DEFAULT 0,
  `atTime` datetime NOT NULL DEFAULT current_timestamp(),
  `isDeleted` tinyint(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`Urun_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;

CREATE TABLE `urun_secenek_grup` (
  `Urun_Secenek_Grup_UUID` char(36) NOT NULL,
  `Urun_UUID` char(36) NOT NULL,
  `Urun_Secenek_Grup` varchar(100) NOT NULL,
  `Coklu_Secim` tinyint(1) NOT NULL DEFAULT 0,
  `Min_Secim` int(11) NOT NULL DEFAULT 0,
  `Max_Secim` int(11) NOT NULL DEFAULT 0,
  `Zorunlu` tinyint(1) NOT NULL DEFAULT 0,
  `Sira` int(11) NOT NULL DEFAULT 0,
  `atTime` datetime NOT NULL DEFAULT current_timestamp(),
  `isDeleted` tinyint(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`Urun_Secenek_Grup_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;

CREATE TABLE `urun_secenek` (
  `Urun_Secenek_UUID` char(36) NOT NULL,
  `Urun_Secenek_Grup_UUID` char(36) NOT NULL,
  `Secenek_Adi` varchar(100) NOT NULL,
  `Aciklama` varchar(500) DEFAULT NULL,
  `Fiyat_Farki` decimal(20,6) NOT NULL DEFAULT 0.000000,
  `Varsayilan` tinyint(1) NOT NULL DEFAULT 0,
  `Aktif` tinyint(1) NOT NULL DEFAULT 1,
  `Sira` int(11) NOT NULL DEFAULT 0,
  `atTime` datetime NOT NULL DEFAULT current_timestamp(),
  `isDeleted` tinyint(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`Urun_Secenek_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;

-- Yazici_Tipi has to exist: the start-up step only retypes it when present, and its
-- UPDATE reads it. Local_Kullanici_UUID marks a kitchen display (KDS) owner.
CREATE TABLE `yazici` (
  `Yazici_UUID` char(36) NOT NULL,
  `Yazici_Adi` varchar(100) NOT NULL,
  `Yazici_Tipi` enum('IP','Windows','COM') NOT NULL,
  `IP_Adresi` varchar(100) DEFAULT NULL,
  `Aktif` tinyint(1) NOT NULL DEFAULT 1,
  `Local_Kullanici_UUID` char(36) DEFAULT NULL,
  `atTime` datetime NOT NULL DEFAULT current_timestamp(),
  `isDeleted` tinyint(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`Yazici_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;

CREATE TABLE `urun_yazici` (
  `Urun_Yazici_UUID` char(36) NOT NULL,
  `Yazici_UUID` char(36) NOT NULL,
  `Urun_UUID` char(36) DEFAULT NULL,
  `Urun_Kategori_UUID` char(36) DEFAULT NULL,
  `atTime` datetime NOT NULL DEFAULT current_timestamp(),
  `isDeleted` tinyint(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`Urun_Yazici_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;

-- Pos_IP holds an IP address, a COM port or a URL, depending on the brand.
CREATE TABLE `pos` (
  `Pos_UUID` char(36) NOT NULL,
  `Gorunen_Adi` varchar(100) NOT NULL DEFAULT '',
  `Makine_No` varchar(100) NOT NULL DEFAULT '',
  `Pos_Marka` varchar(50) NOT NULL DEFAULT 'Pavo',
  `Pos_IP` varchar(255) NOT NULL DEFAULT '',
  `PavoSequence` int(11) NOT NULL DEFAULT 1,
  `FisGenislik` varchar(10) NOT NULL DEFAULT '58mm',
  `Aciklama` varchar(500) DEFAULT NULL,
  `Aktif` tinyint(1) NOT NULL DEFAULT 1,
  `Eslesme_Zamani` datetime DEFAULT NULL,
  `atTime` datetime NOT NULL DEFAULT current_timestamp(),
  `isDeleted` tinyint(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`Pos_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;

-- One settings row per Program_UUID (the catalog sync upserts on it); the API inserts
-- the first row when none exists. Dil_Kodu is retyped by a MODIFY at start-up, so it
-- has to exist.
CREATE TABLE `program` (
  `ID` int(11) NOT NULL AUTO_INCREMENT,
  `Program_UUID` char(36) NOT NULL,
  `Firma_Adi` varchar(255) NOT NULL DEFAULT '',
  `Telefon` varchar(50) NOT NULL DEFAULT '',
  `Adres` varchar(500) NOT NULL DEFAULT '',
  `Il` varchar(100) NOT NULL DEFAULT '',
  `Ilce` varchar(100) NOT NULL DEFAULT '',
  `Dil_Kodu` varchar(10) NOT NULL DEFAULT 'TR',
  `Doviz` varchar(10) NOT NULL DEFAULT 'TRY',
  `atTime` datetime NOT NULL DEFAULT current_timestamp(),
  PRIMARY KEY (`ID`),
  UNIQUE KEY `UX_program_uuid` (`Program_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;

-- Onaylayan_Adi: who approved a SelfQR basket order.
CREATE TABLE `siparis` (
  `Siparis_UUID` char(36) NOT NULL,
  `Masa_UUID` char(36) NOT NULL,
  `Siparis_Tarih` datetime NOT NULL,
  `Aciklama` varchar(500) DEFAULT NULL,
  `Odendi` tinyint(1) NOT NULL DEFAULT 0,
  `Odeme_Zamani` datetime DEFAULT NULL,
  `Onaylayan_Adi` varchar(100) DEFAULT NULL,
  PRIMARY KEY (`Siparis_UUID`),
  KEY `IX_siparis_masa` (`Masa_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;

-- Baslangic_Zamani / Bitis_Zamani: timed items (Satis_Birimi 'Dakika').
CREATE TABLE `siparis_detay` (
  `Siparis_Detay_UUID` char(36) NOT NULL,
  `Siparis_UUID` char(36) NOT NULL,
  `Urun_UUID` char(36) DEFAULT NULL,
  `Urun_Adi` varchar(255) NOT NULL,
  `Birim` varchar(20) DEFAULT NULL,
  `Miktar` decimal(20,6) NOT NULL DEFAULT 1.000000,
  `Birim_Fiyat` decimal(20,6) NOT NULL DEFAULT 0.000000,
  `Tutar` decimal(20,6) NOT NULL DEFAULT 0.000000,
  `Kdv_Oran` decimal(20,6) NOT NULL DEFAULT 0.000000,
  `Onaylandi` tinyint(1) NOT NULL DEFAULT 0,
  `Yazdirildi` tinyint(1) NOT NULL DEFAULT 0,
  `Yazdirma_Zamani` datetime DEFAULT NULL,
  `Aciklama` varchar(500) DEFAULT NULL,
  `Sira` int(11) NOT NULL DEFAULT 0,
  `Baslangic_Zamani` datetime DEFAULT NULL,
  `Bitis_Zamani` datetime DEFAULT NULL,
  `Bolme_Grup_UUID` char(36) DEFAULT NULL,
  PRIMARY KEY (`Siparis_Detay_UUID`),
  KEY `IX_siparis_detay_siparis` (`Siparis_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;

CREATE TABLE `siparis_detay_secenek` (
  `Siparis_Detay_Secenek_UUID` char(36) NOT NULL,
  `Siparis_Detay_UUID` char(36) NOT NULL,
  `Urun_Secenek_UUID` char(36) NOT NULL,
  `Secenek_Adi` varchar(100) NOT NULL,
  `Fiyat_Farki` decimal(20,6) NOT NULL DEFAULT 0.000000,
  PRIMARY KEY (`Siparis_Detay_Secenek_UUID`),
  KEY `IX_siparis_detay_secenek_detay` (`Siparis_Detay_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;

-- Aciklama also carries the discount markers ('__DISCOUNT__', '__DISCOUNT_PERCENT__:...').
-- Fis_Yazildi: a receipt was printed for this payment.
CREATE TABLE `siparis_odeme` (
  `Siparis_Odeme_UUID` char(36) NOT NULL,
  `Siparis_UUID` char(36) NOT NULL,
  `Odeme_Tarih` datetime NOT NULL,
  `Odeme_Tipi` varchar(50) NOT NULL,
  `Tutar` decimal(20,6) NOT NULL DEFAULT 0.000000,
  `Pos_UUID` char(36) DEFAULT NULL,
  `Aciklama` varchar(500) DEFAULT NULL,
  `Fis_Yazildi` tinyint(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`Siparis_Odeme_UUID`),
  KEY `IX_siparis_odeme_siparis` (`Siparis_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;

-- Which quantity of which order item a payment covers.
CREATE TABLE `siparis_odeme_detay` (
  `Siparis_Odeme_UUID` char(36) NOT NULL,
  `Siparis_Detay_UUID` char(36) NOT NULL,
  `Siparis_UUID` char(36) NOT NULL,
  `Miktar` decimal(20,6) NOT NULL DEFAULT 0.000000,
  `Olusturma_Zamani` datetime NOT NULL,
  `Guncelleme_Zamani` datetime NOT NULL,
  PRIMARY KEY (`Siparis_Odeme_UUID`,`Siparis_Detay_UUID`),
  KEY `IX_siparis_odeme_detay_siparis` (`Siparis_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;

-- Kitchen display state of an order item per display (Yazici_UUID).
CREATE TABLE `kds_siparis_durum` (
  `Siparis_Detay_UUID` char(36) NOT NULL,
  `Yazici_UUID` char(36) NOT NULL,
  `Tamamlandi` tinyint(1) NOT NULL DEFAULT 0,
  `Tamamlandi_Zamani` datetime DEFAULT NULL,
  UNIQUE KEY `UX_kds_siparis_durum` (`Siparis_Detay_UUID`,`Yazici_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;

CREATE TABLE `w_doviz` (
  `Doviz` varchar(10) NOT NULL,
  `Doviz_Simge` varchar(10) NOT NULL,
  PRIMARY KEY (`Doviz`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;

INSERT INTO `w_doviz` (`Doviz`, `Doviz_Simge`) VALUES
  ('TRY', '₺'),
  ('USD', '$'),
  ('EUR', '€'),
  ('GBP', '£');

-- ---------------------------------------------------------------------------------------
-- Orders: the other order dialect. SiparisController.TransferAndDelete.cs (transfer) writes
-- these columns; its INSERT INTO siparis leaves Siparis_Tarih out, so that gets a default.
ALTER TABLE `siparis`
  MODIFY `Siparis_Tarih` datetime NOT NULL DEFAULT current_timestamp(),
  ADD COLUMN `Musteri_UUID` char(36) DEFAULT NULL,
  ADD COLUMN `Servisci_UUID` char(36) DEFAULT NULL,
  ADD COLUMN `Adisyon_No` varchar(50) DEFAULT NULL,
  ADD COLUMN `Siparis_Turu` varchar(20) DEFAULT NULL,
  ADD COLUMN `SiparisDurumu` varchar(20) DEFAULT NULL,
  ADD COLUMN `Kapali` tinyint(1) NOT NULL DEFAULT 0,
  ADD COLUMN `Toplam_Tutar` decimal(20,6) NOT NULL DEFAULT 0.000000,
  ADD COLUMN `Kdv_Tutari` decimal(20,6) NOT NULL DEFAULT 0.000000,
  ADD COLUMN `Olusturma_Zamani` datetime DEFAULT NULL,
  ADD COLUMN `Guncelleme_Zamani` datetime DEFAULT NULL;

ALTER TABLE `siparis_detay`
  ADD COLUMN `Menu_UUID` char(36) DEFAULT NULL,
  ADD COLUMN `Masa_UUID` char(36) DEFAULT NULL,
  ADD COLUMN `Garson_UUID` char(36) DEFAULT NULL,
  ADD COLUMN `Fiyat_ID` char(36) DEFAULT NULL,
  ADD COLUMN `Kaynak_Tipi` varchar(64) DEFAULT NULL,
  ADD COLUMN `Hazirlanma_Durumu` varchar(30) DEFAULT NULL,
  ADD COLUMN `Adet_Serbest` tinyint(1) NOT NULL DEFAULT 0,
  ADD COLUMN `Olusturma_Zamani` datetime DEFAULT NULL,
  ADD COLUMN `Guncelleme_Zamani` datetime DEFAULT NULL;

-- Start-up (EnsurePrintSchemaAsync) creates this table only when it is missing, so it is
-- created here as the code writes it, plus the transfer's columns (Kapanis_UUID .. Tarih);
-- the transfer's INSERTs leave the two times out, so they get defaults.
CREATE TABLE `siparis_detay_kapanis` (
  `Siparis_UUID` char(36) NOT NULL,
  `Siparis_Detay_UUID` char(36) NOT NULL,
  `Miktar` decimal(20,6) NOT NULL DEFAULT 0.000000,
  `Iptal_Miktar` decimal(20,6) NOT NULL DEFAULT 0.000000,
  `Olusturma_Zamani` datetime NOT NULL DEFAULT current_timestamp(),
  `Guncelleme_Zamani` datetime NOT NULL DEFAULT current_timestamp(),
  `Iptal_Aciklama` varchar(500) DEFAULT NULL,
  `Iptal_Guncelleme_Zamani` datetime DEFAULT NULL,
  `Kapanis_UUID` char(36) DEFAULT NULL,
  `Kaynak` varchar(30) DEFAULT NULL,
  `Kaynak_Tipi` varchar(64) DEFAULT NULL,
  `Garson_UUID` char(36) DEFAULT NULL,
  `Siparis_Turu` varchar(20) DEFAULT NULL,
  `Tarih` datetime DEFAULT NULL,
  PRIMARY KEY (`Siparis_UUID`,`Siparis_Detay_UUID`),
  KEY `IX_siparis_detay_kapanis_detay` (`Siparis_Detay_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;

-- POST api/Siparis/kasa (SiparisController.KasaTransfer.cs): confirms an open bill at the cash desk.
-- One row: Status 'OK' with the bill's number in FatNo (text), or an error code.
DELIMITER //
CREATE PROCEDURE `sp_KasaTransferAL`(
  IN p_sipNo varchar(36),
  IN p_musKod varchar(36),
  IN p_kullanici varchar(100),
  IN p_machine_name varchar(100),
  IN p_printer_name varchar(100))
BEGIN
  DECLARE v_fatNo varchar(50);
  IF NOT EXISTS (SELECT 1 FROM siparis WHERE Siparis_UUID = p_sipNo) THEN
    SELECT 'SIPARIS_BULUNAMADI' AS Status, NULL AS FatNo;
  ELSEIF EXISTS (SELECT 1 FROM siparis WHERE Siparis_UUID = p_sipNo AND Odendi = 1) THEN
    SELECT 'SIPARIS_KAPALI' AS Status, NULL AS FatNo;
  ELSE
    SELECT Adisyon_No INTO v_fatNo FROM siparis WHERE Siparis_UUID = p_sipNo FOR UPDATE;
    IF v_fatNo IS NULL OR v_fatNo = '' THEN
      SELECT CAST(COALESCE(MAX(CAST(Adisyon_No AS UNSIGNED)), 0) + 1 AS CHAR) INTO v_fatNo
        FROM siparis WHERE Adisyon_No REGEXP '^[0-9]+$';
    END IF;
    UPDATE siparis
       SET Adisyon_No = v_fatNo,
           Musteri_UUID = COALESCE(NULLIF(p_musKod, ''), Musteri_UUID),
           Guncelleme_Zamani = NOW()
     WHERE Siparis_UUID = p_sipNo;
    SELECT 'OK' AS Status, v_fatNo AS FatNo;
  END IF;
END //
DELIMITER ;
