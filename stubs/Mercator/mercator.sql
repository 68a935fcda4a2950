-- Schema of the Mercator stand-in's SQLite database: the tables and columns that the project's SQL and the stand-in's engines use.
create table USERS (ID char(10) primary key, NOM char(40) not null default '', LANGUE char(1) not null default 'F', NIVEAU int not null default 99,
  DEPT char(10) not null default '', ID_DEPOTS varchar(100) not null default '', CLI_mod bit not null default 1, FOU_mod bit not null default 1, STOCK_mod bit not null default 1);
create table PARAMS (ID char(10) primary key, VALEUR varchar(254) not null default '');
create table PARAMSMEMO (TYPE char(10) primary key, VALEUR text);
create table VOUCHER (OPTIONS varchar(254) not null default '', NOM_UTIL char(40) not null default '', NOM_SITE char(40) not null default '');
create table CTL (MODULE char(20) not null, SOURCE char(40) not null, INPUTMASK varchar(60) not null default '', ROWSOURCE text not null default '');
create table FILES (ID uniqueidentifier, FILEPATH varchar(254) not null, FILENAME varchar(254), FILECONTENT varbinary, MODIF datetime);
create table CLI (C_ID char(10) primary key, C_NOM char(40) not null default '', C_VILLE char(30) not null default '', C_MODIF datetime);
create table FOU (F_ID char(10) primary key, F_NOM char(40) not null default '', F_VILLE char(30) not null default '', F_MODIF datetime);
create table STOCK (S_ID char(10) primary key, S_MODELE char(40) not null default '', S_PRIX float not null default 0,
  S_SERIE bit not null default 0, S_SOMMEIL bit not null default 0, S_MPLACE bit not null default 0, S_DPA float not null default 0, S_PMPA float not null default 0,
  S_PRIX_REV float not null default 0, S_MODIF datetime);
create table DISPO (ID_STOCK char(10) not null, ID_MAGASIN char(10) not null, DISPO float not null default 0, QV_3 float not null default 0, primary key (ID_STOCK, ID_MAGASIN));
create table ARTLIENS (ID_ART char(10) not null, ID_LIEN char(10) not null, Q float not null default 0, PR float not null default 0, SUITE int not null default 0,
  VEN bit not null default 0, VEN2 bit not null default 0, VEN3 bit not null default 0, ACH bit not null default 0, ACH2 bit not null default 0, ACH3 bit not null default 0,
  PROD bit not null default 0, PROD2 bit not null default 0, PROD3 bit not null default 0);
create table MAGASINS (ID char(10) primary key, NOM char(40) not null default '');
create table RAYONS (ID char(10) primary key, NOM char(40) not null default '', ORDRE int not null default 0);
create table FAMILLES (ID char(10) primary key, NOM char(40) not null default '', ID_RAYON char(10) not null default '', ORDRE int not null default 0);
create table SS_FAMIL (ID char(10) primary key, NOM char(40) not null default '', ID_FAMILLE char(10) not null default '', ORDRE int not null default 0);
create table GAMENUM (ID char(10) primary key, LIB char(40) not null default '', LIB_B char(40) not null default '', ID_TYPE char(10) not null default '');
create table CONDIT (NUMERO int primary key, LIBELLE_F char(40) not null default '', LIBELLE_N char(40) not null default '', LIBELLE_E char(40) not null default '', LIBELLE_D char(40) not null default '');
create table SEQUENC (JOURNAL char(5) not null, MODULE int not null, TYPE int not null, LIB char(40) not null default '', MODELEX_1 char(40) not null default '',
  ARCHIV_PDF bit not null default 0, ARCHIVPDF_1 bit not null default 0, REP_PDF varchar(254) not null default '', PROD bit not null default 0, primary key (JOURNAL, MODULE));
create table PIEDS_V (ID char(10) primary key, JOURNAL char(5) not null, PIECE int not null default 0, TYPE int not null default 0, DATE datetime, ID_CLI char(10) not null default '',
  NOM char(40) not null default '', VILLE char(30) not null default '', ID_DEPOT char(10) not null default '', REFERENCE char(40) not null default '', NET_DV float not null default 0,
  NET_FB float not null default 0, N_DEC int not null default 2, PIECE_LIEE char(17) not null default '', N_LIEES int not null default 0, NIVEAU_BO int not null default 0,
  ID_DEV char(3) not null default 'EUR', TYP_PAIEM1 int not null default 0, TYP_PAIEM2 int not null default 0, TYP_PAIEM3 int not null default 0, TYP_PAIEM4 int not null default 0, TYP_PAIEM5 int not null default 0,
  TYP_PAIEM6 int not null default 0, TYP_PAIEM7 int not null default 0, TYP_PAIEM8 int not null default 0, TYP_PAIEM9 int not null default 0,
  TOT_PAIEM1 float not null default 0, TOT_PAIEM2 float not null default 0, TOT_PAIEM3 float not null default 0, TOT_PAIEM4 float not null default 0, TOT_PAIEM5 float not null default 0,
  TOT_PAIEM6 float not null default 0, TOT_PAIEM7 float not null default 0, TOT_PAIEM8 float not null default 0, TOT_PAIEM9 float not null default 0,
  RECU_DV float not null default 0, RECU_FB float not null default 0);
create table DEVISES (ID char(3) primary key);
create table LIGNES_V (ID char(10) not null, JOURNAL char(5) not null, PIECE int not null, DL_ID char(36) primary key, ID_ARTICLE char(10) not null default '', S_ID char(10) not null default '',
  DESIGNATIO varchar(80) not null default '', Q float not null default 0, PU float not null default 0, SERIE char(20) not null default '', RECNO int not null default 0, SEL bit not null default 0);
create table PIEDS_A (ID char(10) primary key, JOURNAL char(5) not null, PIECE int not null default 0, TYPE int not null default 0, DATE datetime, ID_FOU char(10) not null default '',
  NOM char(40) not null default '', VILLE char(30) not null default '', ID_DEPOT char(10) not null default '', REFERENCE char(40) not null default '', NET_DV float not null default 0,
  NET_FB float not null default 0, N_DEC int not null default 2);
create table LIGNES_A (ID char(10) not null, JOURNAL char(5) not null, PIECE int not null, DL_ID char(36) primary key, ID_ARTICLE char(10) not null default '', S_ID char(10) not null default '',
  DESIGNATIO varchar(80) not null default '', Q float not null default 0, PU float not null default 0, SERIE char(20) not null default '', RECNO int not null default 0, SEL bit not null default 0);
create table PIEDS_D (ID_DOC char(10) primary key, PIECE int not null default 0, TYPE int not null default 0, NATURE char(1) not null, DATE datetime, ID_DEPOT char(10) not null default '',
  ID_DEPOT1 char(10) not null default '', ID_DEPOT2 char(10) not null default '', REFERENCE char(40) not null default '', TOT_Q float not null default 0, ID_USER char(10) not null default '');
create table LIGNES_D (ID char(36) primary key, ID_DOC char(10) not null, PIECE int not null default 0, NATURE char(1) not null, ID_DEPOT char(10) not null default '', DATE datetime,
  ID_ART char(10) not null default '', S_ID char(10) not null default '', DESIGNATIO varchar(80) not null default '', Q float not null default 0, NUM_SERIE char(30) not null default '',
  SERIE char(20) not null default '', ID_USER char(10) not null default '', HEURE char(8) not null default '', ID_DEPOT1 char(10) not null default '', ID_DEPOT2 char(10) not null default '',
  Q_ORI float not null default 0, RECNO int not null default 0, LIGNE2 bit not null default 0, BLOQUE_D1 bit not null default 0, BLOQUE_D2 bit not null default 0,
  ID_LIGNE1 char(36) not null default '', SEL bit not null default 0);
create table ACTTEMPL (ID char(10) primary key, LIB char(40) not null default '', OBJET varchar(100) not null default '');
create table ACTIONS (ID char(10) primary key, MODULE char(10) not null default '', ID_SIG char(10) not null default '', ID_TEMPL char(10) not null default '',
  OBJET varchar(100) not null default '', DATE datetime, DATE_DONE datetime, ID_USER char(10) not null default '', USERS varchar(100) not null default '', ID_DROITSP varchar(100) not null default '');
create table SESSIONS (NOM char(40) not null);
create table DOSSIERS (ID char(10) primary key, MAJURO_REP_DATA varchar(254) not null default '');
create table PENGUIN_PT (ID uniqueidentifier primary key, TYPE char(10) not null, NUM int not null default 0, LIB char(40) not null default '', XML text);
insert into VOUCHER (OPTIONS) values ('');
insert into DEVISES (ID) values ('EUR');
insert into PARAMS (ID, VALEUR) values ('CHECK_SER', '1'), ('SEARCH_SER', 'NON'), ('SEARCH_LOT', 'NON'), ('N_BARCODE', '0'), ('RECH_S_ID', 'OUI'),
  ('CHGE_LIENS', 'NON'), ('UTIL_LIENS', 'NON'), ('UTIL_LIEN2', 'NON'), ('WARN_QV3', 'NON'), ('KEEP_COMP0', 'NON'), ('REF_TRAN_V', ''), ('REF_TRAN_A', ''),
  ('FILTR_SEQA', ''), ('CLE1_S_D', 'Code'), ('CLE1_S_E', 'Code'), ('CLE1_S_N', 'Code'), ('CLE1_S_F', 'Code');
